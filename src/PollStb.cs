using System;
using System.Diagnostics;
using Agilent.B1500.Instrumentation.Bus.ServiceInterface;
using System.IO;
using System.Threading;

namespace Agilent.B1500.Instrumentation.Bus.Utilities
{
    /// <summary>
    /// Controls DCL + command for opeartions using USB demo example applications. Do not include it in instrument
    /// applications.
    /// </summary>
    public class PollStb
    {
        [MTAThread] static int Main(string[] args)
        {
            string visaName = args.Length > 0 ? args[0] : "agb1500a";
            // This argument is parsed as a decimal number from 0 to 255. Any other text makes
            // Parse throw before anything is contacted.
            byte stb = args.Length > 1 ? byte.Parse(args[1]) : (byte)0x10;
            TimeSpan delay = TimeSpan.FromSeconds(args.Length > 2 ? int.Parse(args[2]) : 2);
            TimeSpan interval = TimeSpan.FromSeconds(args.Length > 3 ? int.Parse(args[3]) : 1);
            TimeSpan grace = TimeSpan.FromSeconds(args.Length > 4 ? int.Parse(args[4]) : 600);
            // The clear only happens for the word DCL, in any letter case. The command in the next
            // argument is only used when the clear is on.
            bool clear = args.Length > 5 ? args[5].ToUpper() == "DCL" : false;
            string command = args.Length > 6 ? args[6] : null;

            if (!clear)
            {
                return Poll(visaName, stb, delay, interval, grace);
            }
            else
            {
                return PollAndClear(visaName, stb, delay, interval, grace, command);
            }
        }

        /// <summary>
        /// Waits until the Status Byte Register has any of the given bits set.
        /// </summary>
        /// <param name="visaName">VisaName to communicate with instrument</param>
        /// <param name="delay">Seconds to wait (delay) before polling the first time.</param>
        /// <param name="interval">Grace period between every status query.</param>
        /// <param name="grace">Seconds to wait for the STB-bit to be set before aborting.</param>
        /// <returns>Zero or exception.</returns>
        private static int Poll(string visaName, byte stb, TimeSpan delay, TimeSpan interval, TimeSpan grace)
        {
            byte status = 0;
            GenericException lastException = null;

            Thread.Sleep(delay);
            // Each pass subtracts interval from the remaining grace, so the defaults of 600 s
            // grace and 1 s interval allow 600 polls. The time spent opening the device and
            // reading the status is not counted, unless the interval is zero: then the time each
            // pass took is subtracted. A zero or negative grace skips the loop and throws at once.
            Stopwatch pass = Stopwatch.StartNew();
            for (; grace > TimeSpan.Zero; grace -= interval > TimeSpan.Zero ? interval : pass.Elapsed, pass.Restart())
            {
                try
                {
                    // A fresh session is opened on every pass and closed in the finally block. A
                    // device that cannot be reached is therefore retried on the next pass instead
                    // of ending the wait.
                    IDeviceIO device = new Usb488SiclWrapper(visaName);
                    try
                    {
                        status = device.ReadStatusByte();
                        // If the desired bits are set, return without error:
                        if ((status & stb) != 0)
                        {
                            return 0;
                        }
                    }
                    finally
                    {
                        device.Close();
                    }
                }
                catch (GenericException ex)
                {
                    // Only the latest failure is kept. It becomes the timeout message in place of
                    // the last status byte read.
                    lastException = ex;
                }

                Thread.Sleep(interval);
            }

            // We have waited for the desired status byte bits, but timed out.
            // Throw an exception:
            throw new IOException(lastException == null ? visaName + ": stb(" + status + ")" : lastException.Message);
        }

        /// <summary>
        /// Waits until the Status Byte Register has any of the given bits set.
        /// Clears the device before every status query.
        /// </summary>
        /// <param name="visaName">VisaName to communicate with instrument</param>
        /// <param name="delay">Seconds to wait (delay) before polling the first time.</param>
        /// <param name="interval">Grace period between every status query.</param>
        /// <param name="grace">Seconds to wait for the STB-bit to be set before aborting.</param>
        /// <param name="command">Command after STB bit has been set.</param>
        /// <returns>Zero or exception.</returns>
        private static int PollAndClear(string visaName, byte stb, TimeSpan delay, TimeSpan interval, TimeSpan grace, string command)
        {
            byte status = 0;
            GenericException lastException = null;

            Thread.Sleep(delay);
            Stopwatch pass = Stopwatch.StartNew();
            for (; grace > TimeSpan.Zero; grace -= interval > TimeSpan.Zero ? interval : pass.Elapsed, pass.Restart())
            {
                try
                {
                    IDeviceIO device = new Usb488SiclWrapper(visaName);
                    try
                    {
                        device.Clear();
                        // The delay is reused here as a settling time after the clear. Each pass
                        // therefore takes delay plus interval, not interval alone.
                        Thread.Sleep(delay);

                        status = device.ReadStatusByte();
                        // If the desired bits are set, return without error:
                        if ((status & stb) != 0)
                        {
                            // The command is sent only once the bits are seen, and only on that
                            // same open session, before it is closed.
                            if (!string.IsNullOrEmpty(command))
                            {
                                device.Write(command);
                                Thread.Sleep(delay);
                            }

                            return 0;
                        }
                    }
                    finally
                    {
                        device.Close();
                    }
                }
                catch (GenericException ex)
                {
                    lastException = ex;
                }

                Thread.Sleep(interval);
            }

            // We have waited for the desired status byte bits, but timed out.
            // Throw an exception:
            throw new IOException(lastException == null ? visaName + ": stb(" + status + ")" : lastException.Message);
        }

    }
}
