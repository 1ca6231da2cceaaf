/*
 * Supplies the fixed inputs and shared state for developer checks of carrier-tracking code. The
 * inputs are a DCSA Track & Trace event array embedded as JSON, a StringBuilder that collects a
 * run's output with a counter of failed checks, and user32 entry points for sending and posting
 * window messages, reading window style and paint state, and finding, focusing and activating
 * windows. The sample follows one container from empty gate-out through loading, a transshipment
 * between two vessels, discharge, inspection, a customs hold and empty return. It mixes actual,
 * estimated and planned events and lists some out of time order. It uses timestamps with +08:00,
 * +02:00 and +01:00 offsets, gives one discharge event only an eventCreatedDateTime, and puts a
 * non-ASCII character in one location name, so parsing and ordering code meets these cases without
 * a network call.
 */
using System;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace ValroLor {
    // Developer-only checks for the carrier-tracking code.
    public static partial class TrackTests {
        // A DCSA "Track & Trace" Event[] example written down as JSON, so tests
        // never need a live endpoint.
        private const string DcsaSample = "[\n  {\"eventID\":\"0b1e7a10-0001-4000-8000-000000000001\",\"eventType\":\"SHIPMENT\",\"eventClassifierCode\":\"ACT\",\"eventDateTime\":\"2026-09-01T10:00:00+08:00\",\"eventCreatedDateTime\":\"2026-09-01T02:00:05Z\",\n   \"shipmentEventTypeCode\":\"CONF\",\"documentTypeCode\":\"BKG\",\"documentID\":\"TESTBKG0001\"},\n  {\"eventID\":\"0b1e7a10-0001-4000-8000-000000000002\",\"eventType\":\"EQUIPMENT\",\"eventClassifierCode\":\"ACT\",\"eventDateTime\":\"2026-09-03T08:00:00+08:00\",\"eventCreatedDateTime\":\"2026-09-03T00:01:00Z\",\n   \"equipmentEventTypeCode\":\"GTOT\",\"equipmentReference\":\"CSQU3054383\",\"ISOEquipmentCode\":\"42G1\",\"emptyIndicatorCode\":\"EMPTY\",\n   \"eventLocation\":{\"locationName\":\"Test depot\",\"UNLocationCode\":\"CNSHA\"}},\n  {\"eventID\":\"0b1e7a10-0001-4000-8000-000000000003\",\"eventType\":\"EQUIPMENT\",\"eventClassifierCode\":\"ACT\",\"eventDateTime\":\"2026-09-06T15:30:00+08:00\",\"eventCreatedDateTime\":\"2026-09-06T07:31:00Z\",\n   \"equipmentEventTypeCode\":\"GTIN\",\"equipmentReference\":\"CSQU3054383\",\"ISOEquipmentCode\":\"42G1\",\"emptyIndicatorCode\":\"LADEN\",\n   \"eventLocation\":{\"locationName\":\"Test export terminal\",\"UNLocationCode\":\"CNSHA\"},\n   \"documentReferences\":[{\"documentReferenceType\":\"BKG\",\"documentReferenceValue\":\"TESTBKG0001\"}]},\n  {\"eventID\":\"0b1e7a10-0001-4000-8000-000000000004\",\"eventType\":\"EQUIPMENT\",\"eventClassifierCode\":\"ACT\",\"eventDateTime\":\"2026-09-08T22:10:00+08:00\",\"eventCreatedDateTime\":\"2026-09-08T14:12:00Z\",\n   \"equipmentEventTypeCode\":\"LOAD\",\"equipmentReference\":\"CSQU3054383\",\"ISOEquipmentCode\":\"42G1\",\"emptyIndicatorCode\":\"LADEN\",\n   \"eventLocation\":{\"UNLocationCode\":\"CNSHA\"},\n   \"transportCall\":{\"transportCallID\":\"TC-1\",\"modeOfTransport\":\"VESSEL\",\"UNLocationCode\":\"CNSHA\",\"exportVoyageNumber\":\"041W\",\n                    \"vessel\":{\"vesselIMONumber\":\"9000001\",\"vesselName\":\"TEST STAR\"}}},\n  {\"eventID\":\"0b1e7a10-0001-4000-8000-000000000005\",\"eventType\":\"TRANSPORT\",\"eventClassifierCode\":\"ACT\",\"eventDateTime\":\"2026-09-09T06:00:00+08:00\",\"eventCreatedDateTime\":\"2026-09-08T22:05:00Z\",\n   \"transportEventTypeCode\":\"DEPA\",\n   \"transportCall\":{\"transportCallID\":\"TC-1\",\"modeOfTransport\":\"VESSEL\",\"UNLocationCode\":\"CNSHA\",\"exportVoyageNumber\":\"041W\",\n                    \"vessel\":{\"vesselIMONumber\":\"9000001\",\"vesselName\":\"TEST STAR\"}}},\n  {\"eventID\":\"0b1e7a10-0001-4000-8000-000000000006\",\"eventType\":\"TRANSPORT\",\"eventClassifierCode\":\"EST\",\"eventDateTime\":\"2026-10-10T08:00:00+01:00\",\"eventCreatedDateTime\":\"2026-09-09T07:00:00Z\",\n   \"transportEventTypeCode\":\"ARRI\",\n   \"transportCall\":{\"transportCallID\":\"TC-3\",\"modeOfTransport\":\"VESSEL\",\"UNLocationCode\":\"DZALG\",\"importVoyageNumber\":\"012E\",\n                    \"vessel\":{\"vesselIMONumber\":\"9000002\",\"vesselName\":\"TEST FEEDER\"}}},\n  {\"eventID\":\"0b1e7a10-0001-4000-8000-000000000007\",\"eventType\":\"TRANSPORT\",\"eventClassifierCode\":\"ACT\",\"eventDateTime\":\"2026-10-02T09:00:00+02:00\",\"eventCreatedDateTime\":\"2026-10-02T07:02:00Z\",\n   \"transportEventTypeCode\":\"ARRI\",\n   \"transportCall\":{\"transportCallID\":\"TC-2\",\"modeOfTransport\":\"VESSEL\",\"UNLocationCode\":\"ESALG\",\"importVoyageNumber\":\"041W\",\n                    \"vessel\":{\"vesselIMONumber\":\"9000001\",\"vesselName\":\"TEST STAR\"}}},\n  {\"eventID\":\"0b1e7a10-0001-4000-8000-000000000008\",\"eventType\":\"EQUIPMENT\",\"eventClassifierCode\":\"ACT\",\"eventDateTime\":\"2026-10-03T11:00:00+02:00\",\"eventCreatedDateTime\":\"2026-10-03T09:01:00Z\",\n   \"equipmentEventTypeCode\":\"DISC\",\"equipmentReference\":\"CSQU3054383\",\"emptyIndicatorCode\":\"LADEN\",\n   \"eventLocation\":{\"UNLocationCode\":\"ESALG\"},\n   \"transportCall\":{\"transportCallID\":\"TC-2\",\"modeOfTransport\":\"VESSEL\",\"UNLocationCode\":\"ESALG\",\n                    \"vessel\":{\"vesselIMONumber\":\"9000001\",\"vesselName\":\"TEST STAR\"}}},\n  {\"eventID\":\"0b1e7a10-0001-4000-8000-000000000009\",\"eventType\":\"EQUIPMENT\",\"eventClassifierCode\":\"ACT\",\"eventDateTime\":\"2026-10-06T18:00:00+02:00\",\"eventCreatedDateTime\":\"2026-10-06T16:03:00Z\",\n   \"equipmentEventTypeCode\":\"LOAD\",\"equipmentReference\":\"CSQU3054383\",\"emptyIndicatorCode\":\"LADEN\",\n   \"eventLocation\":{\"UNLocationCode\":\"ESALG\"},\n   \"transportCall\":{\"transportCallID\":\"TC-3\",\"modeOfTransport\":\"VESSEL\",\"UNLocationCode\":\"ESALG\",\"exportVoyageNumber\":\"012E\",\n                    \"vessel\":{\"vesselIMONumber\":\"9000002\",\"vesselName\":\"TEST FEEDER\"}}},\n  {\"eventID\":\"0b1e7a10-0001-4000-8000-000000000010\",\"eventType\":\"TRANSPORT\",\"eventClassifierCode\":\"ACT\",\"eventDateTime\":\"2026-10-07T02:00:00+02:00\",\"eventCreatedDateTime\":\"2026-10-07T00:10:00Z\",\n   \"transportEventTypeCode\":\"DEPA\",\n   \"transportCall\":{\"transportCallID\":\"TC-3\",\"modeOfTransport\":\"VESSEL\",\"UNLocationCode\":\"ESALG\",\"exportVoyageNumber\":\"012E\",\n                    \"vessel\":{\"vesselIMONumber\":\"9000002\",\"vesselName\":\"TEST FEEDER\"}}},\n  {\"eventID\":\"0b1e7a10-0001-4000-8000-000000000011\",\"eventType\":\"TRANSPORT\",\"eventClassifierCode\":\"EST\",\"eventDateTime\":\"2026-10-12T06:00:00+01:00\",\"eventCreatedDateTime\":\"2026-10-07T03:00:00Z\",\n   \"transportEventTypeCode\":\"ARRI\",\"delayReasonCode\":\"WEA\",\"changeRemark\":\"test: bad weather\",\n   \"transportCall\":{\"transportCallID\":\"TC-3\",\"modeOfTransport\":\"VESSEL\",\"UNLocationCode\":\"DZALG\",\"importVoyageNumber\":\"012E\",\n                    \"vessel\":{\"vesselIMONumber\":\"9000002\",\"vesselName\":\"TEST FEEDER\"}}},\n  {\"eventID\":\"0b1e7a10-0001-4000-8000-000000000012\",\"eventType\":\"TRANSPORT\",\"eventClassifierCode\":\"PLN\",\"eventDateTime\":\"2026-10-09T00:00:00+01:00\",\"eventCreatedDateTime\":\"2026-09-01T00:00:00Z\",\n   \"transportEventTypeCode\":\"ARRI\",\n   \"transportCall\":{\"transportCallID\":\"TC-3\",\"modeOfTransport\":\"VESSEL\",\"UNLocationCode\":\"DZALG\",\n                    \"vessel\":{\"vesselIMONumber\":\"9000002\",\"vesselName\":\"TEST FEEDER\"}}},\n  {\"eventID\":\"0b1e7a10-0001-4000-8000-000000000013\",\"eventType\":\"TRANSPORT\",\"eventClassifierCode\":\"ACT\",\"eventDateTime\":\"2026-10-12T14:20:00+01:00\",\"eventCreatedDateTime\":\"2026-10-12T13:25:00Z\",\n   \"transportEventTypeCode\":\"ARRI\",\n   \"transportCall\":{\"transportCallID\":\"TC-3\",\"modeOfTransport\":\"VESSEL\",\"UNLocationCode\":\"DZALG\",\"importVoyageNumber\":\"012E\",\n                    \"vessel\":{\"vesselIMONumber\":\"9000002\",\"vesselName\":\"TEST FEEDER\"}}},\n  {\"eventID\":\"0b1e7a10-0001-4000-8000-000000000014\",\"eventType\":\"EQUIPMENT\",\"eventClassifierCode\":\"ACT\",\"eventDateTime\":\"2026-10-13T09:45:00+01:00\",\"eventCreatedDateTime\":\"2026-10-13T08:50:00Z\",\n   \"equipmentEventTypeCode\":\"DISC\",\"equipmentReference\":\"CSQU3054383\",\"emptyIndicatorCode\":\"LADEN\",\n   \"eventLocation\":{\"UNLocationCode\":\"DZALG\"},\n   \"transportCall\":{\"transportCallID\":\"TC-3\",\"modeOfTransport\":\"VESSEL\",\"UNLocationCode\":\"DZALG\",\"importVoyageNumber\":\"012E\",\n                    \"vessel\":{\"vesselIMONumber\":\"9000002\",\"vesselName\":\"TEST FEEDER\"}}},\n  {\"eventID\":\"0b1e7a10-0001-4000-8000-000000000015\",\"eventType\":\"EQUIPMENT\",\"eventClassifierCode\":\"ACT\",\"eventDateTime\":\"2026-10-15T10:00:00+01:00\",\"eventCreatedDateTime\":\"2026-10-15T09:05:00Z\",\n   \"equipmentEventTypeCode\":\"INSP\",\"equipmentReference\":\"CSQU3054383\",\"emptyIndicatorCode\":\"LADEN\",\n   \"eventLocation\":{\"UNLocationCode\":\"DZALG\"}},\n  {\"eventID\":\"0b1e7a10-0001-4000-8000-000000000016\",\"eventType\":\"SHIPMENT\",\"eventClassifierCode\":\"ACT\",\"eventDateTime\":\"2026-10-15T11:00:00+01:00\",\"eventCreatedDateTime\":\"2026-10-15T10:01:00Z\",\n   \"shipmentEventTypeCode\":\"HOLD\",\"documentTypeCode\":\"CUS\",\"documentID\":\"TESTBL0001\",\"reason\":\"test: inspection\"},\n  {\"eventID\":\"0b1e7a10-0001-4000-8000-000000000017\",\"eventType\":\"EQUIPMENT\",\"eventClassifierCode\":\"ACT\",\"eventDateTime\":\"2026-10-17T16:00:00+01:00\",\"eventCreatedDateTime\":\"2026-10-17T15:02:00Z\",\n   \"equipmentEventTypeCode\":\"GTOT\",\"equipmentReference\":\"CSQU3054383\",\"emptyIndicatorCode\":\"LADEN\",\n   \"eventLocation\":{\"UNLocationCode\":\"DZALG\"}},\n  {\"eventID\":\"0b1e7a10-0001-4000-8000-000000000018\",\"eventType\":\"EQUIPMENT\",\"eventClassifierCode\":\"ACT\",\"eventCreatedDateTime\":\"2026-10-18T00:00:00Z\",\n   \"equipmentEventTypeCode\":\"DISC\",\"equipmentReference\":\"CSQU3054383\",\"emptyIndicatorCode\":\"LADEN\",\n   \"eventLocation\":{\"UNLocationCode\":\"DZALG\"}},\n  {\"eventID\":\"0b1e7a10-0001-4000-8000-000000000019\",\"eventType\":\"EQUIPMENT\",\"eventClassifierCode\":\"ACT\",\"eventDateTime\":\"2026-10-24T09:00:00+01:00\",\"eventCreatedDateTime\":\"2026-10-24T08:04:00Z\",\n   \"equipmentEventTypeCode\":\"GTIN\",\"equipmentReference\":\"CSQU3054383\",\"emptyIndicatorCode\":\"EMPTY\",\n   \"eventLocation\":{\"locationName\":\"Test empty depot é\",\"UNLocationCode\":\"DZALG\"}}\n]\n";

        // Output of a run and its count of failed checks.
        private static StringBuilder o;
        /// <summary>
        /// Being static, this count and the StringBuilder above live for the whole process and are
        /// shared by every check that touches them. A second run in the same process that does not
        /// set both back first would report the earlier run's failures and text along with its own.
        /// </summary>
        private static int fails;

        /// <summary>
        /// SendMessage is synchronous: it returns only after the target window procedure has
        /// handled the message. Its result is the procedure's LRESULT, held as IntPtr so it stays
        /// pointer-sized in both 32-bit and 64-bit processes.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w,
                                                 IntPtr l);
        /// <summary>
        /// Reads a 32-bit value stored with the window at the given index, such as its style bits.
        /// Because the return type is int, it suits flag values but cannot carry a full 64-bit
        /// pointer.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr h, int index);
        /// <summary>
        /// The rectangle is taken as a raw IntPtr so a caller can pass IntPtr.Zero and just ask
        /// whether the window has an update region waiting to be painted; the result is true when
        /// that region is not empty. When erase is true, the background is also erased.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetUpdateRect(IntPtr h, IntPtr rect,
                                                 bool erase);
        /// <summary>
        /// Returns true when the window and all of its parents have the visible style set. It does
        /// not mean the window is on screen or uncovered, so a window hidden behind another still
        /// counts as visible.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr h);
        /// <summary>
        /// Reports the window with keyboard focus only if that window belongs to the calling
        /// thread's message queue. Otherwise it returns IntPtr.Zero, so checks must run on the UI
        /// thread to see a focused control.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetFocus();
        /// <summary>
        /// Like GetFocus, this is per thread: it returns the active top-level window attached to
        /// the calling thread's queue, or IntPtr.Zero when that thread owns none.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetActiveWindow();
        /// <summary>
        /// Returns the handle that had focus before the call, or IntPtr.Zero if none did or the
        /// call failed. The target must belong to the calling thread's queue for the focus change
        /// to take effect there.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SetFocus(IntPtr h);
        /// <summary>
        /// Unlike SendMessage, this only queues the message and returns at once; the return value
        /// says whether queuing worked. Any effect appears only after the target thread's message
        /// loop pumps the message, so a check cannot read the result right after posting.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr h, int msg, IntPtr w,
                                               IntPtr l);
        /// <summary>
        /// CharSet.Unicode binds to the wide-character FindWindowExW export and marshals both
        /// strings as UTF-16. Passing IntPtr.Zero as after starts at the first child, a null class
        /// or title matches any, and a zero parent searches top-level windows.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll",
            CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after,
                                                  string cls, string title);
    }
}
