using System;
using System.Diagnostics;

namespace Welvidor.Utils
{
    /// <summary>
    /// Reports a problem and lets the caller go on: the code creates it without throwing, so the
    /// constructor itself records the message. It can still be thrown or shown like any exception.
    /// </summary>
    public class ApplicationException : Exception
    {
        public ApplicationException(string message) : base(message)
        {
            Trace.WriteLine(message);
        }
    }
}
