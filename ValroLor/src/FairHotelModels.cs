/*
 * Stores encrypted recovery records for hotel checkouts, filters hotel offers by distance and star
 * rating, and defines the data shapes for stays, offers, quotes, bookings and cancellations. Scope
 * derives a per-user, per-organization folder from a working folder. Save writes one encrypted
 * record per booking token into that folder, and Recent reads the newest records back from it.
 * Matches validates the filter bounds before testing each offer. Quote types share
 * FairHotelDeadline, which measures the time left from the server's clock when one is known.
 */
using System;
using System.Linq;

namespace ValroLor
{
#region MD1

sealed class FairHotelRecovery
{
    /// <summary>
    /// No byte-order mark is written, and invalid bytes throw on decode instead of being replaced;
    /// Recent catches the resulting DecoderFallbackException.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8 =
        new System.Text.UTF8Encoding(false, true);

    internal string BookingToken;
    internal string ManagementToken;
    internal string Caption;
    internal string PaymentUrl;

    /// <summary>
    /// Hashes the UTF-8 bytes with SHA-256 and keeps only the first 16 bytes as uppercase hex with
    /// the dashes removed, giving a 32-character name that is safe to use as a file or folder name.
    /// </summary>
    private static string Digest(string value)
    {
        using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
        {
            return BitConverter.ToString(sha.ComputeHash(Utf8.GetBytes(value)), 0, 16).Replace("-", "");
        }
    }

    /// <summary>
    /// Returns "" when there is no plan, actor or folder. Save then throws on that scope, and
    /// Recent yields nothing.
    /// </summary>
    internal static string Scope(string folder)
    {
        PlanLease plan = PlanAccess.Current;
        string actor = EmployeeAccess.CurrentActor;
        if (plan == null || string.IsNullOrEmpty(actor) || string.IsNullOrEmpty(folder))
        {
            return "";
        }
        // When L.BesideTestFolder returns null, records go under the local application data folder
        // instead.
        string root = L.BesideTestFolder("HotelReservations")
            ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BrivaDor", "HotelReservations");
        // The path is made absolute, stripped of a trailing separator and uppercased, so
        // "c:\Data\" and "C:\DATA" hash to the same scope. Adding the organization id and the
        // actor gives each of them its own folder.
        string identity = System.IO.Path.GetFullPath(folder).TrimEnd(System.IO.Path.DirectorySeparatorChar)
            .ToUpperInvariant() + "\n" + plan.OrganizationId + "\n" + actor;
        return System.IO.Path.Combine(root, Digest(identity));
    }

    /// <summary>
    /// Throws InvalidDataException when the scope is empty or the booking token is rejected, so no
    /// record is written without a usable token.
    /// </summary>
    internal static void Save(string scope, FairHotelCheckout checkout, FairHotelQuote quote)
    {
        if (string.IsNullOrEmpty(scope) || !FairHotels.ValidToken(checkout.BookingToken))
        {
            throw new System.IO.InvalidDataException();
        }
        // Records are newline-separated, so line breaks in the hotel name are turned into spaces
        // to keep the caption on one line.
        string caption = (quote.HotelName ?? "").Replace('\n', ' ').Replace('\r', ' ');
        // Recent rejects captions longer than 240 characters, so capping the name at 180 leaves 60
        // for the check-in and timestamp suffix.
        if (caption.Length > 180) caption = caption.Substring(0, 180);
        caption += " · " + quote.CheckIn + " · " + DateTime.Now.ToString("g");
        // A URL that SafePaymentUrl rejects is stored as "", so the record still has four lines.
        string url = FairHotels.SafePaymentUrl(checkout.Url) ? checkout.Url : "";
        byte[] clear = Utf8.GetBytes(checkout.BookingToken + "\n" + checkout.ManagementToken
            + "\n" + caption + "\n" + url);
        try
        {
            // CurrentUser protection means only the same Windows user can decrypt the record.
            // Using the scope path as entropy means a file moved into another scope folder fails
            // to unprotect. The file name is a digest of the booking token, so saving the same
            // token again replaces its record.
            byte[] protectedBytes = System.Security.Cryptography.ProtectedData.Protect(clear,
                Utf8.GetBytes(scope), System.Security.Cryptography.DataProtectionScope.CurrentUser);
            SupplierDeskStore.Atomic(System.IO.Path.Combine(scope,
                Digest(checkout.BookingToken) + ".bin"), protectedBytes, null, false);
        }
        finally
        {
            // Wipes the plaintext buffer even when protection or the write throws.
            Array.Clear(clear, 0, clear.Length);
        }
    }

    /// <summary>
    /// Lazy iterator: nothing is read until enumeration. It takes at most the 100 most recently
    /// written files, reading each with a 64 KiB cap. Files that fail to decrypt, read or decode
    /// are skipped, and other exceptions propagate.
    /// </summary>
    internal static System.Collections.Generic.IEnumerable<FairHotelRecovery> Recent(string scope)
    {
        if (string.IsNullOrEmpty(scope) || !System.IO.Directory.Exists(scope))
        {
            yield break;
        }
        System.IO.FileInfo[] files = new System.IO.DirectoryInfo(scope).EnumerateFiles("*.bin")
            .OrderByDescending(x => x.LastWriteTimeUtc).Take(100).ToArray();
        foreach (System.IO.FileInfo file in files)
        {
            byte[] clear = null;
            FairHotelRecovery recovery = null;
            try
            {
                clear = System.Security.Cryptography.ProtectedData.Unprotect(
                    SupplierDeskStore.ReadBounded(file.FullName, 64 * 1024), Utf8.GetBytes(scope),
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                string[] lines = Utf8.GetString(clear).Split('\n');
                // Accepts three or four lines. The management token may be empty or a second valid
                // token different from the booking token. For example, "A\n\nCaption\nurl" yields
                // a record with no management token.
                if ((lines.Length == 3 || lines.Length == 4) && FairHotels.ValidToken(lines[0])
                    && (lines[1] == "" || (lines[1] != lines[0] && FairHotels.ValidToken(lines[1])))
                    && lines[2].Length <= 240)
                {
                    recovery = new FairHotelRecovery
                    {
                        BookingToken = lines[0], ManagementToken = lines[1], Caption = lines[2],
                        PaymentUrl = lines.Length == 4 && FairHotels.SafePaymentUrl(lines[3])
                            ? lines[3] : ""
                    };
                }
            }
            catch (System.Security.Cryptography.CryptographicException) { }
            catch (System.IO.IOException) { }
            catch (System.Text.DecoderFallbackException) { }
            finally
            {
                // Clears the decrypted bytes whether or not the record was accepted.
                if (clear != null) Array.Clear(clear, 0, clear.Length);
            }
            // The yield sits outside the try because C# does not allow yield return inside a try
            // block that has catch clauses.
            if (recovery != null)
            {
                yield return recovery;
            }
        }
    }
}

/// <summary>
/// A null distance bound or a star bound of 0 means that side is unbounded. Criterion codes are 0
/// for fair distance, 1 for centre distance and 2 for stars.
/// </summary>
sealed class FairHotelResultFilters
{
    internal decimal? FairMinKm, FairMaxKm, CentreMinKm, CentreMaxKm;
    internal int StarMinimum, StarMaximum;

    internal bool IsActive
    {
        get
        {
            return FairMinKm.HasValue || FairMaxKm.HasValue || CentreMinKm.HasValue
                || CentreMaxKm.HasValue || StarMinimum != 0 || StarMaximum != 0;
        }
    }

    /// <summary>
    /// Any criterion other than 0, 1 or 2 returns false.
    /// </summary>
    internal bool Uses(int criterion)
    {
        return criterion == 0 ? FairMinKm.HasValue || FairMaxKm.HasValue
            : criterion == 1 ? CentreMinKm.HasValue || CentreMaxKm.HasValue
            : criterion == 2 && (StarMinimum != 0 || StarMaximum != 0);
    }

    /// <summary>
    /// Returns a copy with one criterion's bounds cleared and leaves this instance unchanged; an
    /// unknown criterion returns a plain copy.
    /// </summary>
    internal FairHotelResultFilters Without(int criterion)
    {
        FairHotelResultFilters result = new FairHotelResultFilters
        {
            FairMinKm = FairMinKm, FairMaxKm = FairMaxKm,
            CentreMinKm = CentreMinKm, CentreMaxKm = CentreMaxKm,
            StarMinimum = StarMinimum, StarMaximum = StarMaximum
        };
        if (criterion == 0) result.FairMinKm = result.FairMaxKm = null;
        else if (criterion == 1) result.CentreMinKm = result.CentreMaxKm = null;
        else if (criterion == 2) result.StarMinimum = result.StarMaximum = 0;
        return result;
    }

    /// <summary>
    /// A star value of 0 means no bound, so the min-above-max check applies only when both bounds
    /// are set. Min 4 with max 3 throws, while min 4 with max 0 passes.
    /// </summary>
    internal void Validate()
    {
        ValidateDistanceRange(FairMinKm, FairMaxKm);
        ValidateDistanceRange(CentreMinKm, CentreMaxKm);
        if (StarMinimum < 0 || StarMinimum > 5 || StarMaximum < 0 || StarMaximum > 5
            || (StarMinimum > 0 && StarMaximum > 0 && StarMinimum > StarMaximum))
        {
            throw new System.ArgumentException("Choose a valid hotel star range from 1 to 5.");
        }
    }

    /// <summary>
    /// Each bound must be a multiple of 5 between 0 and 50. For example, 15 passes, while 12.5
    /// fails because 12.5 % 5 is 2.5.
    /// </summary>
    private static void ValidateDistanceRange(decimal? minimum, decimal? maximum)
    {
        foreach (decimal? value in new decimal?[] { minimum, maximum })
        {
            if (value.HasValue && (value.Value < 0 || value.Value > 50
                || value.Value % 5 != 0))
            {
                throw new System.ArgumentException(
                    "Choose a hotel distance from 0 to 50 km in steps of 5 km.");
            }
        }
        if (minimum.HasValue && maximum.HasValue && minimum.Value > maximum.Value)
        {
            throw new System.ArgumentException("The minimum hotel distance cannot exceed the maximum.");
        }
    }

    /// <summary>
    /// With no bounds, any distance matches, even a missing one. With a bound, a missing distance
    /// or one outside 0..20050 fails. For bounds 5..10, 7.3 matches and null does not.
    /// </summary>
    private static bool DistanceMatches(decimal? distance, decimal? minimum, decimal? maximum)
    {
        if (!minimum.HasValue && !maximum.HasValue) return true;
        if (!distance.HasValue || distance.Value < 0 || distance.Value > 20050) return false;
        return (!minimum.HasValue || distance.Value >= minimum.Value)
            && (!maximum.HasValue || distance.Value <= maximum.Value);
    }

    internal bool Matches(FairHotelOffer hotel)
    {
        if (hotel == null) return false;
        // Validating on every call makes invalid bounds throw ArgumentException instead of
        // silently filtering offers out.
        Validate();
        FairHotelDistances d = hotel.Distances;
        // A null Distances object is treated as unknown distances, which fails only when that
        // criterion has a bound.
        if (!DistanceMatches(d == null ? null : d.FairKm, FairMinKm, FairMaxKm)
            || !DistanceMatches(d == null ? null : d.CentreKm, CentreMinKm, CentreMaxKm))
        {
            return false;
        }
        if (StarMinimum == 0 && StarMaximum == 0) return true;
        // Once any star bound is set, hotels rated 0 or above 5 are excluded. Stars is decimal, so
        // 3.5 matches bounds 3..4.
        return hotel.Stars > 0 && hotel.Stars <= 5
            && (StarMinimum == 0 || hotel.Stars >= StarMinimum)
            && (StarMaximum == 0 || hotel.Stars <= StarMaximum);
    }
}

/// <summary>
/// Defaults describe two adults in one room priced in EUR, with no children.
/// </summary>
sealed class FairHotelStay
{
    public string Fair = "";
    public string FairEditionId = "";
    public System.DateTime CheckIn;
    public System.DateTime CheckOut;
    public string City = "", Country = "", Nationality = "";
    public int Adults = 2;
    public System.Collections.Generic.List<int> ChildrenAges = new System.Collections.Generic.List<int>();
    public int Rooms = 1;
    public string Currency = "EUR";
    public bool Historical, DatesUnconfirmed;
    public bool FreeCancellation, CancellationThroughArrival, BreakfastIncluded;
}

sealed class FairHotelDistances
{
    /// <summary>
    /// Null means the distance is unknown, which DistanceMatches treats differently from 0.
    /// </summary>
    public System.Nullable<decimal> FairKm, TransportKm, CentreKm, TransportRadiusKm;
    public string FairName = "", TransportName = "", TransportType = "",
        CentreName = "", Method = "", Attribution = "", VerifiedAtUtc = "";
    public System.Collections.Generic.List<string> Sources =
        new System.Collections.Generic.List<string>();
}

sealed class FairHotelFeatures
{
    /// <summary>
    /// Null means the feature is not known, as opposed to known to be absent.
    /// </summary>
    public System.Nullable<bool> FreeCancellation;
    public System.Nullable<bool> CancellationThroughArrival;
    public System.Nullable<bool> BreakfastIncluded;
}

sealed class FairHotelBilling
{
    public bool BusinessExpense;
    public string CompanyName = "";
    public string Address = "";
    public string TaxId = "";
}

sealed class FairHotelOffer
{
    public string Id = "";
    public string Name = "";
    public System.Nullable<decimal> Amount;
    public string Currency = "";
    public string OfferId = "";
    public string RoomName = "";
    public string Address = "";
    public decimal Stars;
    public System.Collections.Generic.List<string> Photos = new System.Collections.Generic.List<string>();
    public FairHotelDistances Distances = new FairHotelDistances();
    public FairHotelFeatures Features = new FairHotelFeatures();
    public string Policy = "";
    public object PolicyData;

}

sealed class FairHotelSearchResult
{
    public string SearchId = "";
    public System.Collections.Generic.List<FairHotelOffer> Hotels =
        new System.Collections.Generic.List<FairHotelOffer>();
    public System.Collections.Generic.List<string> Warnings =
        new System.Collections.Generic.List<string>();
}

sealed class FairHotelRoomPlan
{
    public int Adults;
    public System.Collections.Generic.List<int> ChildrenAges = new System.Collections.Generic.List<int>();
}

class FairHotelDeadline
{
    public System.DateTime ExpiresAt;
    internal System.Nullable<System.DateTime> ServerNow;
    internal System.Diagnostics.Stopwatch RequestClock;

    /// <summary>
    /// With a server timestamp and a running stopwatch, the result is (ExpiresAt - ServerNow) -
    /// Elapsed, which ignores local clock skew. For example, expiry at 12:10, server time 12:00 and
    /// 3 minutes elapsed leave 7 minutes. Otherwise ExpiresAt is compared with the given time
    /// converted to UTC. The result is negative once the deadline has passed.
    /// </summary>
    internal System.TimeSpan Remaining(System.DateTime utcNow)
    {
        if (!ServerNow.HasValue || RequestClock == null)
        {
            return ExpiresAt - utcNow.ToUniversalTime();
        }
        return (ExpiresAt - ServerNow.Value) - RequestClock.Elapsed;
    }
}

sealed class FairHotelQuote : FairHotelDeadline
{
    public string QuoteId = "";
    public decimal Amount;
    public string Currency = "";
    public string HotelName = "";
    public string RoomName = "";
    public string Policy = "";
    public string CheckIn = "";
    public string CheckOut = "";
    public System.Collections.Generic.List<FairHotelRoomPlan> RoomPlan =
        new System.Collections.Generic.List<FairHotelRoomPlan>();

    public object PolicyData;

}

sealed class FairHotelHolder
{
    public string FirstName = "", LastName = "", Email = "", Phone = "";
}

sealed class FairHotelGuest
{
    public int RoomIndex;
    public string Type = "adult";
    public string FirstName = "", LastName = "";
    public System.Nullable<int> Age;
}

sealed class FairHotelCheckout
{
    public string Url = "";
    public string BookingToken = "";
    public string ManagementToken = "";
}

sealed class FairHotelBookingStatus
{
    public string Status = "";
    public bool Terminal
    {
        get
        {
            // Exactly these five statuses end a booking; any other value, including "", counts as
            // still in progress.
            return Status == "confirmed" || Status == "refunded" || Status == "cancelled_refunded"
                || Status == "expired" || Status == "payment_failed";
        }
    }
    public string BookingReference = "";
    public string HotelName = "";
    public string RoomName = "";
    public string CheckIn = "", CheckOut = "";
    public System.Nullable<decimal> Amount;
    public string Currency = "";
    public string Message = "";
    public bool ConfirmationAvailable;
    internal string CancellationNotice = "";
    public bool CancellationAvailable;
    public System.Nullable<decimal> RefundAmount;
}

/// <summary>
/// Shares the deadline arithmetic of FairHotelDeadline for the cancellation quote's expiry.
/// </summary>
sealed class FairHotelCancellationQuote : FairHotelDeadline
{
    internal bool CanCancel;
    internal decimal EstimatedRefund;
    internal string Message = "", QuoteId = "", Currency = "";
}

sealed class FairHotelCancellationResult
{
    internal string Status, NoticeKey;
}

sealed class FairHotelRequestException : System.InvalidOperationException
{
    internal readonly string BookingToken, Code;

    internal FairHotelRequestException(string message, string code, string bookingToken)
        : base(message)
    {
        Code = code;
        // A token that ValidToken rejects is stored as "", so callers can test for an empty string
        // instead of revalidating.
        BookingToken = FairHotels.ValidToken(bookingToken) ? bookingToken : "";
    }
}

#endregion
}
