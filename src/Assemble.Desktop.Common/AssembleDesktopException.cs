using System;

namespace Assemble.Desktop.Common
{
    /// <summary>
    /// Raised by the desktop models for a call they cannot serve
    /// </summary>
    public class AssembleDesktopException : Exception
    {
        public AssembleDesktopException(string message) : base(message) { }
        public AssembleDesktopException(string message, Exception innerException) : base(message, innerException) { }
    }
}
