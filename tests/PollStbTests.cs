/*
 * Runs the non-public PollStb.Main through reflection against temporary files passed as the
 * device, then checks its return code, the IOException message it throws and what ends up in the
 * file. The file's first line supplies the status byte, and lines such as DCL or *RST appended
 * after it show which calls reached the device. Each file gets a fresh GUID name, so tests share
 * no state.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Agilent.B1500.Instrumentation.Bus.Utilities;
using Xunit;

namespace Agilent.B1500.Instrumentation.Bus.Tests
{
    /// <summary>
    /// Runs PollStb.Main against device files of the SICL stand-in in stubs/.
    /// </summary>
    public class PollStbTests
    {
        private static int Run(params string[] args)
        {
            // DoNotWrapExceptions lets an exception from Main surface as itself rather than as
            // TargetInvocationException, so the asserts can match IOException directly.
            return (int)typeof(PollStb).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, BindingFlags.DoNotWrapExceptions, null, new object[] { args }, null);
        }

        private static string Device(string content)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // With null content no file is created, so the path cannot be opened until something
            // writes it.
            if (content != null)
            {
                File.WriteAllText(path, content);
            }
            return path;
        }

        [Theory]
        [InlineData("POLL")]
        [InlineData("dcl")]
        public async Task WantedBitReturnsZeroAndOtherBitsTimeOutWithTheStatusEvenAtZeroInterval(string mode)
        {
            // Status 17 includes the 16 bit, so the wait ends with 0.
            Assert.Equal(0, Run(Device("17\n"), "16", "0", "1", "1", mode));

            string device = Device("1\n");
            // WaitAsync caps the run at ten seconds, so a wait that never ends fails the test
            // instead of hanging it.
            IOException ex = await Assert.ThrowsAsync<IOException>(
                () => Task.Run(() => Run(device, "16", "0", "0", "1", mode)).WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Equal(device + ": stb(1)", ex.Message);
        }

        [Theory]
        [InlineData("16\nDCL\n*RST\n", "dcl", "*RST")]
        [InlineData("16\nDCL\n", "DCL")]
        [InlineData("16\n", "ON", "*RST")]
        public void ClearAndCommandAreSentOnlyForDcl(string expected, params string[] clearAndCommand)
        {
            string device = Device("16\n");
            Assert.Equal(0, Run([device, "16", "0", "1", "1", .. clearAndCommand]));
            // The clear and command lines are appended only for dcl or DCL, in either case; ON
            // adds nothing.
            Assert.Equal(expected, File.ReadAllText(device));
        }

        [Fact]
        public void UnreachableDeviceTimesOutWithTheLastError()
        {
            string device = Device(null);
            IOException ex = Assert.Throws<IOException>(() => Run(device, "16", "0", "1", "1"));
            Assert.Equal(device + ": No such file or directory", ex.Message);
        }

        [Fact]
        public void DeviceThatAppearsWhileWaitingEndsTheWait()
        {
            string device = Device(null);
            // The file appears after 1.5 seconds, inside the five given in the last argument.
            Task.Delay(1500).ContinueWith(t => File.WriteAllText(device, "16\n"));
            Assert.Equal(0, Run(device, "16", "0", "1", "5"));
        }

        [Fact]
        public void ZeroGraceThrowsWithoutOpeningTheDevice()
        {
            string device = Device(null);
            IOException ex = Assert.Throws<IOException>(() => Run(device, "16", "0", "1", "0"));
            Assert.Equal(device + ": stb(0)", ex.Message);
        }

        [Theory]
        [InlineData("abc")]
        [InlineData("256")]
        public void StbThatIsNotAByteThrowsBeforeTheDeviceIsTouched(string stb)
        {
            string device = Device("16\n");
            Exception ex = Record.Exception(() => Run(device, stb, "0", "1", "1", "DCL", "*RST"));
            // Record.Exception returns null when nothing is thrown, so ex?.ToString() keeps the
            // failure message null-safe.
            Assert.True(ex is FormatException || ex is OverflowException, ex?.ToString());
            // An unchanged file shows nothing was written before parsing failed.
            Assert.Equal("16\n", File.ReadAllText(device));
        }
    }
}
