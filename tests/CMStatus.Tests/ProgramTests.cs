/*
 * Runs CMStatus.exe end to end under mono against the stubs. Each case lays out the files the
 * stubs read: the controls, the firmware bytes and the service status. It then checks the
 * rewritten controls file, the service status and the event-log messages. Firmware values go into
 * a byte buffer at fixed offsets through BitConverter, which follows the machine's byte order. One
 * case instead builds TuningInfo in process, with the current directory pointed at a temporary
 * folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CMStatus;
using Xunit;

namespace CMStatus.Tests
{
    public class ProgramTests
    {
        // Lays out a working folder as the stand-ins read it, runs `mono CMStatus.exe` there, and
        // returns the service status, the controls file after the run and the event-log messages.
        static (string status, string[] controls, string[] entries) Run(string controls, byte[] xmp, string status = "Running")
        {
            // A fresh GUID-named folder keeps runs apart, since the stubs read and write fixed
            // file names in the working directory.
            string dir = Path.Combine(Path.GetTempPath(), "cmstatus-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "controls.txt"), controls);
            File.WriteAllBytes(Path.Combine(dir, "GetXMP.bin"), xmp);
            // The ServiceController stub reads XTU3SERVICE's state from this file, and its Start
            // writes Running back to it.
            File.WriteAllText(Path.Combine(dir, "XTU3SERVICE.status"), status);
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CMStatus.exe") + "\"")
            {
                WorkingDirectory = dir,
                UseShellExecute = false
            };
            // Sends Mono's event log to a local folder, so logged messages land as files under
            // eventlog inside the run folder.
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(dir, "eventlog");
            using (Process process = Process.Start(start))
            {
                // Waits at most 60 seconds and requires exit code 0 before any output is read.
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(0, process.ExitCode);
            }
            string log = Path.Combine(dir, "eventlog", "OutLog");
            // Each entry is one file, and its message is the last line with trailing NUL
            // characters cut; with no OutLog folder nothing was logged, so the result is an empty
            // array.
            string[] entries = Directory.Exists(log)
                ? Directory.GetFiles(log).Select(f => File.ReadAllLines(f).Last().TrimEnd('\0')).ToArray()
                : new string[0];
            var result = (File.ReadAllText(Path.Combine(dir, "XTU3SERVICE.status")), File.ReadAllLines(Path.Combine(dir, "controls.txt")), entries);
            Directory.Delete(dir, true);
            return result;
        }

        [Fact]
        public void StartsTheStoppedServiceThenRunsTheFirmwarePass()
        {
            byte[] xmp = new byte[256];
            // 45000 at offset 192 is expected to appear as 45 in the message, and the service that
            // starts Stopped must end Running.
            BitConverter.GetBytes(45000).CopyTo(xmp, 192);

            var run = Run("0x30 45 45 True False\n", xmp, "Stopped");

            Assert.Equal("Running", run.status);
            Assert.Contains("PL1=45 B:45", run.entries);
        }

        [Fact]
        public void AppliesTheFirmwareValuesThatDifferToEnabledControls()
        {
            byte[] xmp = new byte[256];
            BitConverter.GetBytes(65000).CopyTo(xmp, 192);
            BitConverter.GetBytes((ushort)1350).CopyTo(xmp, 214);
            BitConverter.GetBytes((ushort)100).CopyTo(xmp, 216);
            // Offsets 214 and 216 hold 16-bit values, and 218 and 220 single bytes. The expected
            // results are 0x30 at 65, 0x2 at 1.35 from 1350, and 0x22 at -200. Control 0x2B stays
            // at 0 although byte 220 is 5, because it is disabled.
            xmp[218] = 2;
            xmp[220] = 5;

            var run = Run("0x30 45 45 True False\n0x2 1.1 1.1 True True\n0x22 0 0 True True\n0x2B 0 0 False False\n", xmp);

            // The stub's Tune rewrites every control line in its own format, so unchanged controls
            // appear as well.
            Assert.Equal(new[] { "0x30 45 65 True False", "0x2 1.1 1.35 True True", "0x22 0 -200 True True", "0x2B 0 0 False False" }, run.controls);
            Assert.Contains("PL1=45 B:65", run.entries);
        }

        [Theory]
        [InlineData("0x1D 45 45 True False\n0x40 0 5 True False\n", true)]
        [InlineData("0x1D 45 45 True False\n0x40 0 0 True False\n", false)]
        public void WarnsOfAnOverclockOnlyWhenTheGuardbandIsNotZero(string controls, bool warns)
        {
            byte[] xmp = new byte[256];
            xmp[208] = 45;

            var run = Run(controls, xmp);

            // The two cases differ only in control 0x40's active value, 5 or 0, and only the
            // non-zero one expects the message.
            Assert.Equal(warns, run.entries.Contains("Arg666^3"));
        }

        [Fact]
        public void TuningInfoListsEnabledControlsAndTunesThem()
        {
            string dir = Path.Combine(Path.GetTempPath(), "cmstatus-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "controls.txt"), "0x30 45 45 True False\n0x2B 0 0 False False\n");
            string previous = Environment.CurrentDirectory;
            // The tuning stub reads controls.txt relative to the current directory, which is
            // process-wide, so it is restored in finally.
            Environment.CurrentDirectory = dir;
            try
            {
                var tuningInfo = new TuningInfo();

                // The stub returns both controls, so dropping the disabled 0x2B is left to
                // TuningInfo.
                Assert.Equal(new uint[] { 0x30 }, tuningInfo.GetAvailableControls().Select(c => c.Id));
                Assert.True(tuningInfo.Tune(0x30, 50, out _));
                // Tune writes the new value into this folder's controls.txt, which the finally
                // block deletes.
                Assert.Equal(50, tuningInfo.GetClientTuningControl(0x30).ActiveValue);
            }
            finally
            {
                Environment.CurrentDirectory = previous;
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void FirstWordOfOneEndsTheFirmwarePass()
        {
            byte[] xmp = new byte[256];
            // A first byte of 1 is expected to stop the pass before any change or message, even
            // though offset 192 holds 65000.
            xmp[0] = 1;
            BitConverter.GetBytes(65000).CopyTo(xmp, 192);

            var run = Run("0x30 45 45 True False\n", xmp);

            Assert.Equal(new[] { "0x30 45 45 True False" }, run.controls);
            Assert.Empty(run.entries);
        }

        [Fact]
        public void ScaledPl1OfOneWritesBytes8To11()
        {
            byte[] xmp = new byte[256];
            BitConverter.GetBytes(1000).CopyTo(xmp, 192);
            // With 1000 at 192 scaling to 1, the control is expected to take 125 from the 125000
            // at bytes 8 to 11, while the message still shows 1.
            BitConverter.GetBytes(125000).CopyTo(xmp, 8);

            var run = Run("0x30 45 45 True False\n", xmp);

            Assert.Equal(new[] { "0x30 45 125 True False" }, run.controls);
            Assert.Contains("PL1=1 B:1", run.entries);
        }

        [Fact]
        public void ShortDurationDisabledIsForcedOnAndPl2LeftAlone()
        {
            byte[] xmp = new byte[256];
            // The four bytes from 197 hold 115000. The expectation is that 0x31 rises from 0 to 1
            // and 0x2F stays at 90.
            BitConverter.GetBytes(115000).CopyTo(xmp, 197);

            var run = Run("0x31 0 0 True False\n0x2F 90 90 True False\n", xmp);

            Assert.Equal(new[] { "0x31 0 1 True False", "0x2F 90 90 True False" }, run.controls);
        }

        [Fact]
        public void ShortBufferChangesNoControlAndTheOverclockCheckStillRuns()
        {
            // Sixteen bytes leave every firmware offset used here out of range. The controls stay
            // as they are, yet 0x40's non-zero value still yields the only message.
            byte[] xmp = new byte[16];

            var run = Run("0x30 45 45 True False\n0x40 0 5 True False\n", xmp);

            Assert.Equal(new[] { "0x30 45 45 True False", "0x40 0 5 True False" }, run.controls);
            Assert.Equal(new[] { "Arg666^3" }, run.entries);
        }

        [Theory]
        [InlineData("0x2B", 220)]
        [InlineData("0x60", 221)]
        [InlineData("0x61", 222)]
        public void RaisedProcHotOffsetOrGtLimitWarnsWithoutControl0x2A(string id, int firmwareByte)
        {
            byte[] xmp = new byte[256];
            // Each case sets one firmware byte to 3 and the matching control to 3, with 0x2A
            // disabled.
            xmp[firmwareByte] = 3;

            var run = Run("0x2A 0 0 False False\n" + id + " 0 3 True False\n", xmp);

            Assert.Contains("Arg666^3", run.entries);
        }
    }
}
