using System;
using System.Diagnostics;

namespace Welvidor.Utils
{
    /// <summary>
    /// Reports a problem: the constructor itself records the message, so the code can create it
    /// and go on, or throw or show it like any exception.
    /// </summary>
    public class ApplicationException : Exception
    {
        public ApplicationException(string message) : base(message)
        {
            Trace.WriteLine(message);
        }
    }
}
