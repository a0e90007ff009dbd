using System;

namespace TelreNex.USB
{
    /// <summary>
    /// Thrown when a programmed word reads back different from what was written.
    /// </summary>
    public class ProgrammingException : Exception
    {
        public ProgrammingException(string message) : base(message)
        {
        }
    }
}
