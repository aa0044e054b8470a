using System;
using System.Runtime.InteropServices;
using System.Text;
using Agilent.B1500.Instrumentation.Bus.ServiceInterface;

namespace Agilent.B1500.Instrumentation.Bus
{
    /// <summary>
    /// Session with one instrument on a USB488 bus, through the vendor's SICL library.
    /// </summary>
    public class Usb488SiclWrapper : IDeviceIO
    {
        private readonly string visaName;
        private readonly int id;

        /// <summary>
        /// Opens a session with the device.
        /// </summary>
        /// <param name="visaName">Device name (SICL address) of the instrument</param>
        public Usb488SiclWrapper(string visaName)
        {
            this.visaName = visaName;
            id = iopen(visaName);
            if (id == 0)
            {
                Check(igeterrno());
            }
        }

        public byte ReadStatusByte()
        {
            byte stb;
            Check(ireadstb(id, out stb));
            return stb;
        }

        public void Clear()
        {
            Check(iclear(id));
        }

        public void Write(string command)
        {
            byte[] data = Encoding.ASCII.GetBytes(command);
            CULong count;
            Check(iwrite(id, data, new CULong((uint)data.Length), 1, out count));
        }

        public void Close()
        {
            Check(iclose(id));
        }

        /// <summary>
        /// Throws a non-zero SICL error as GenericException naming the device.
        /// </summary>
        private void Check(int error)
        {
            if (error != 0)
            {
                throw new GenericException(visaName + ": " + Marshal.PtrToStringAnsi(igeterrstr(error)));
            }
        }

        [DllImport("sicl32")] private static extern int iopen(string addr);
        [DllImport("sicl32")] private static extern int igeterrno();
        [DllImport("sicl32")] private static extern IntPtr igeterrstr(int error);
        [DllImport("sicl32")] private static extern int ireadstb(int id, out byte stb);
        [DllImport("sicl32")] private static extern int iclear(int id);
        [DllImport("sicl32")] private static extern int iwrite(int id, byte[] buf, CULong datalen, int endi, out CULong actualcnt);
        [DllImport("sicl32")] private static extern int iclose(int id);
    }
}
