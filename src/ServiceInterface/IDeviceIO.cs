namespace Agilent.B1500.Instrumentation.Bus.ServiceInterface
{
    /// <summary>
    /// An open session with one instrument. Every failure is thrown as GenericException.
    /// </summary>
    public interface IDeviceIO
    {
        /// <summary>
        /// Reads the Status Byte Register.
        /// </summary>
        byte ReadStatusByte();

        /// <summary>
        /// Sends a device clear (DCL).
        /// </summary>
        void Clear();

        /// <summary>
        /// Sends the command, with END on its last byte.
        /// </summary>
        void Write(string command);

        /// <summary>
        /// Closes the session.
        /// </summary>
        void Close();
    }
}
