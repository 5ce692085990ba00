/*
 * Checks UnmanagedAccess.DSTY_Select end to end: a stubs folder goes first on PATH so its
 * DSTY_Select program is the one run, and DSTY_SELECT_LOG points that program at a temporary log
 * the test reads back.
 */
using System;
using System.IO;
using Xunit;

namespace BriteRa.Tests
{
    public class SelectTests
    {
        [Fact]
        public void DSTY_Select_HandsThePathToTheSelectionProgramAndReturnsOnceItExits()
        {
            // The stand-in stubs/DSTY_Select lies a few folders above the test's output.
            var stubs = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(stubs.FullName, "stubs", "DSTY_Select")))
                stubs = stubs.Parent;
            // Prepending keeps the rest of PATH usable while making this DSTY_Select the first
            // match.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs.FullName, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            var log = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("DSTY_SELECT_LOG", log);
            try
            {
                // The space in the path checks that it reaches the program as one argument, which
                // the single "path" line in the log confirms.
                Assert.Equal(1, UnmanagedAccess.DSTY_Select("/data/sample 1.spc"));

                Assert.Equal(new[] { "DSTY_Select: language ENU", "DSTY_Select: path /data/sample 1.spc", "DSTY_Select: done" }, File.ReadAllLines(log));
            }
            finally
            {
                File.Delete(log);
            }
        }
    }
}
