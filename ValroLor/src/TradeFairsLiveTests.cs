using System;
using System.IO;
using System.Text;

namespace ValroLor
{
    /// <summary>
    /// The parts of Trade Fairs that reach outside the program - the reviewed directory catalogue
    /// feed and the official AGRITECHNICA exhibitor search - run against synthetic fixtures through
    /// their fetch overrides, so nothing is fetched from a network.
    /// </summary>
    public static class TradeFairsLiveTests
    {
        /// <summary>Returns 0 only when every check passed; the report starts with "ALL PASS" or "n FAIL".</summary>
        public static int Run(string outputFile)
        {
            StringBuilder output = new StringBuilder();
            int checks = 0, failures = 0;
            Action<bool, string> check = (value, message) =>
            {
                checks++;
                if (!value) failures++;
                output.AppendLine((value ? "PASS " : "FAIL ") + message);
            };
            // Each group runs on its own, so a group that throws is one failure and the next still runs.
            foreach (var group in new[] {
                new { Title = "Directory catalogue feed", Cases = (Action<Action<bool, string>>)FairDirectoryCatalogTests.RunCases },
                new { Title = "AGRITECHNICA official exhibitor search", Cases = (Action<Action<bool, string>>)TradeFairsLiveAgritechnicaTests.RunCases } })
            {
                output.AppendLine("\r\n" + group.Title);
                try { group.Cases(check); }
                catch (Exception ex) { check(false, "Unexpected exception: " + ex); }
            }
            output.Insert(0, (failures == 0 ? "ALL PASS" : failures + " FAIL") + " — " + checks + " checks\r\n");
            File.WriteAllText(outputFile, output.ToString(), new UTF8Encoding(false));
            return failures == 0 ? 0 : 1;
        }
    }
}
