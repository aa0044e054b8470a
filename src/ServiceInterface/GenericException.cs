using System;

namespace Agilent.B1500.Instrumentation.Bus.ServiceInterface
{
    /// <summary>
    /// The exception that every device failure is thrown as.
    /// </summary>
    public class GenericException : Exception
    {
        public GenericException(string message) : base(message)
        {
        }
    }
}
