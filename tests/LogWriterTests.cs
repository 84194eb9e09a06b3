/*
 * Checks that two LogWriter instances for the same date each append an entry to that date's file,
 * rather than overwriting it; each entry is a "# " timestamp line, the message and a blank line.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace TiffConverter.Tests
{
    public class LogWriterTests
    {
        [Fact]
        public void EachStartOfADayAppendsTimeStampedEntriesToThatDaysFile()
        {
            DateTime date = new DateTime(2001, 2, 3);
            string logPath = Path.Combine(Constant.LogFolder, "log_2001-02-03.txt");
            // Remove any leftover file so the regex, anchored at both ends, sees only this test's
            // two entries.
            if (File.Exists(logPath)) {
                File.Delete(logPath);
            }
            try {
                new LogWriter(date).WriteLine("first start");
                new LogWriter(date).WriteLine("second start");
                DateTime written = DateTime.Now;

                Match match = Regex.Match(File.ReadAllText(logPath),
                    "^# (.+)\nfirst start\n\r?\n# (.+)\nsecond start\n\r?\n$");
                Assert.True(match.Success);
                foreach (Group stamp in new[] { match.Groups[1], match.Groups[2] }) {
                    // Read back on the 24-hour clock: a 12-hour stamp is off by 12 hours.
                    DateTime time = DateTime.ParseExact(stamp.Value, "yyyy-MM-dd HH:mm:ss.fff",
                        CultureInfo.InvariantCulture);
                    Assert.True(Math.Abs((time - written).TotalMinutes) < 1, stamp.Value);
                }
            } finally {
                File.Delete(logPath);
            }
        }
    }
}
