/*
 * Checks process-wide tracing and counters, plus two standalone helpers. GTrace output is caught
 * by a TraceListener added to the global Trace.Listeners, and log purging is checked on files the
 * test backdates in the profile's logging folder. The TraceCounter flags and the drive letter are
 * static, which is why these tests run in their own collection. StringCompressor and the DBUtils
 * converters are checked on sample values for round trips and fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using PelleNex;
using Xunit;
using static PelleNex.Tests.CoreBinding;

namespace PelleNex.Tests.Local
{
    /// <summary>
    /// Tracing and shared counters (GTrace, TraceCounter), StringCompressor and DBUtils'
    /// conversions. The counters are process-wide, so the tests touching them share one collection.
    /// </summary>
    [Collection("counters")]
    public class TraceTests
    {
        public TraceTests()
        {
            Assert.NotNull(Env);
        }

        /// <summary>
        /// Collects whole trace lines under a lock and drops partial Write calls, so only complete
        /// messages are compared.
        /// </summary>
        class Capture : TraceListener
        {
            public readonly List<string> Lines = new List<string>();
            public override void Write(string message) { }
            public override void WriteLine(string message) { lock (Lines) Lines.Add(message); }
        }

        [Fact]
        public void ServerAgentTracesGoToTheDebugTrace()
        {
            string mark = Uniq("m");
            Capture c = new Capture();
            // The listener is global, so it is removed in finally to stop catching other tests'
            // output.
            Trace.Listeners.Add(c);
            try
            {
                GTrace.TraceI(mark);
                GTrace.TraceE(mark);
                GTrace.AuditW(mark);
            }
            finally
            {
                Trace.Listeners.Remove(c);
            }
            lock (c.Lines)
                Assert.Equal(new[] { "[sa][I]" + mark, "[sa][E]" + mark, "[sa][AW]" + mark }, c.Lines.Where(l => l.EndsWith(mark)));
            // Only the mac client writes log files.
            string logs = Path.Combine(Env.ProfilePathRoot, "logging");
            // Passes when the logging folder is missing or has no trace.* files in it.
            Assert.False(Directory.Exists(logs) && Directory.GetFiles(logs, "trace.*").Length > 0);
        }

        [Fact]
        public void DebugTraceToggleIsStored()
        {
            // The toggle reads "true" and "False" regardless of case, and both the field and
            // IsTraceEnabled follow it. Tracing ends up switched off.
            Assert.True(GTrace.ToggleDebugTrace("true").Success);
            Assert.True(GTrace.mTraceEnabled);
            Assert.True(GTrace.IsTraceEnabled());
            Assert.True(GTrace.ToggleDebugTrace("False").Success);
            Assert.False(GTrace.IsTraceEnabled());
        }

        [Fact]
        public void PurgeDeletesOnlyOlderLogFiles()
        {
            string logs = Path.Combine(Env.ProfilePathRoot, "logging");
            Directory.CreateDirectory(logs);
            string old = Path.Combine(logs, Uniq("old") + ".log"), recent = Path.Combine(logs, Uniq("new") + ".log");
            File.WriteAllText(old, "o");
            File.WriteAllText(recent, "n");
            // The old file is dated ten days back and the purge cutoff is five days back, so only
            // the old file falls before the cutoff.
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-10));

            GTrace.purgeAuditTrace(DateTime.Now.AddDays(-5));

            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
        }

        [Fact]
        public void CountersSayOfflineAndHoldTheDriveLetter()
        {
            // Each of the two flags on its own makes CYNOTIA_IS_OFFLINE true; with both cleared it
            // is false.
            TraceCounter.CYNOTIA_IS_OFFLINE_EX = true;
            Assert.True(TraceCounter.CYNOTIA_IS_OFFLINE);
            TraceCounter.CYNOTIA_IS_OFFLINE_EX = false;
            TraceCounter.CYNOTIA_IS_FORCE_OFFLINE = true;
            Assert.True(TraceCounter.CYNOTIA_IS_OFFLINE);
            TraceCounter.CYNOTIA_IS_FORCE_OFFLINE = false;
            Assert.False(TraceCounter.CYNOTIA_IS_OFFLINE);

            // With bits 1024 and 1 set in the account cap, CYNOTIA_KEEP_CMD_CHANNLE reads true and
            // CYNOTIA_NO_OFFLINE reads false.
            TraceCounter.CYNOTIA_ACCOUNT_CAP = 1024u | 1u;
            Assert.True(TraceCounter.CYNOTIA_KEEP_CMD_CHANNLE);
            Assert.False(TraceCounter.CYNOTIA_NO_OFFLINE);

            TraceCounter.SetDriveLetter("E:");
            // "E:" is stored without its colon, and setting null clears it.
            Assert.Equal("E", TraceCounter.GetDriveLetter());
            TraceCounter.SetDriveLetter(null);
            Assert.Null(TraceCounter.GetDriveLetter());
        }

        [Fact]
        public void CompressedTextRoundTrips()
        {
            // Fifty repeats give gzip something to shrink, and the non-ASCII characters check that
            // the text encoding survives the round trip.
            string text = string.Concat(Enumerable.Repeat("gr\u00fc\u00dfe \u4e16\u754c ", 50));
            byte[] zipped = StringCompressor.Zip(text);
            // 0x1f 0x8b are the two header bytes that every gzip stream starts with.
            Assert.Equal(new byte[] { 0x1f, 0x8b }, zipped.Take(2));
            Assert.True(zipped.Length < text.Length);
            // The string forms of zip and unzip round-trip the same text.
            Assert.Equal(text, StringCompressor.UnzipFromString(StringCompressor.ZipToString(text)));
        }

        [Fact]
        public void DBConversionsFallBackInsteadOfThrowing()
        {
            // Each converter returns a fallback rather than throwing. "-5" gives 0 as a ulong,
            // while ulong.MaxValue parses in full. Bool accepts "TRUE" and 1L but reads "yes" as
            // false.
            Assert.Null(DBUtils.SafeConvertToString(DBNull.Value));
            Assert.Equal(0, DBUtils.SafeConvertToLong("abc"));
            Assert.Equal(0UL, DBUtils.SafeConvertToULong("-5"));
            Assert.Equal(ulong.MaxValue, DBUtils.SafeConvertToULong(ulong.MaxValue.ToString()));
            Assert.Equal(7, DBUtils.SafeConvertToInt(7L));
            Assert.Equal(0u, DBUtils.SafeConvertToUInt32(null));
            Assert.True(DBUtils.SafeConvertToBool("TRUE"));
            Assert.True(DBUtils.SafeConvertToBool(1L));
            Assert.False(DBUtils.SafeConvertToBool("yes"));
        }
    }
}
