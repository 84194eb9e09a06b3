using System;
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
            if (File.Exists(logPath)) {
                File.Delete(logPath);
            }
            try {
                new LogWriter(date).WriteLine("first start");
                new LogWriter(date).WriteLine("second start");

                const string stamp = @"# \d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3}\n";
                Assert.Matches("^" + stamp + "first start\n\r?\n" + stamp + "second start\n\r?\n$",
                    File.ReadAllText(logPath));
            } finally {
                File.Delete(logPath);
            }
        }
    }
}
