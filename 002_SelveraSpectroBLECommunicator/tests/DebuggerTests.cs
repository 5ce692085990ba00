/*
 * Checks the Debugger helpers by capturing Debug output in a TraceListener. The listener is added
 * for this test only and removed in finally.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Selvera.Spectro.BLECommunicator.Tests
{
    public class DebuggerTests
    {
        class Capture : TraceListener
        {
            internal readonly StringBuilder Text = new StringBuilder();
            public override void Write(string message) { Text.Append(message); }
            public override void WriteLine(string message) { Text.AppendLine(message); }
        }

        [Fact]
        public void Debugger_PrintsToTheDebugOutputAndConvertsHex()
        {
            var capture = new Capture();
            Debug.Listeners.Add(capture);
            try
            {
                // Backdated 1500 ms, so Time must report a value from 1500 to 1999 ms. Time also
                // resets start to the current time through ref, which the last InRange checks.
                var start = DateTime.Now.AddMilliseconds(-1500);
                Debugger.Print("plain message");
                // With a length of 2, only "OK" of "OK!" is printed, after a prefix that the
                // pattern ", [0-9]+, " matches.
                Debugger.Print("[TX]", Encoding.ASCII.GetBytes("OK!"), 2, true);
                // Hex output writes each byte as a 0x-prefixed pair followed by a comma, the last
                // one included.
                Debugger.Print(new byte[] { 0x0A, 0xFF }, 2);
                Debugger.Time("measure", ref start);

                var lines = capture.Text.ToString();
                Assert.Contains("plain message" + Environment.NewLine, lines);
                Assert.Matches(", [0-9]+, \\[TX\\]OK" + Environment.NewLine, lines);
                Assert.Contains(", 0x0A,0xFF," + Environment.NewLine, lines);
                Assert.Matches("Time: measure 1[5-9][0-9]{2} ms", lines);
                Assert.InRange(DateTime.Now - start, TimeSpan.Zero, TimeSpan.FromSeconds(1));
            }
            finally
            {
                Debug.Listeners.Remove(capture);
            }
            Assert.Equal(new byte[] { 0x0A, 0xFF }, Debugger.StringToByteArray("0AFF"));
            // Each byte becomes two upper-case digits and a space, with the trailing space kept.
            Assert.Equal("0A FF ", Debugger.ByteArrayToHexString(new byte[] { 0x0A, 0xFF }));
        }

        [Fact]
        public void SDKVersion_IsTheLibrarysVersionInThreeParts()
        {
            Assert.Matches("^[0-9]+\\.[0-9]+\\.[0-9]+$", SpectroCommunicator.SDKVersion);
            Assert.Equal(typeof(SpectroCommunicator).Assembly.GetName().Version.ToString(3), SpectroCommunicator.SDKVersion);
        }
    }
}
