using System;

namespace TelreNex.USB
{
    /// <summary>
    /// Thrown when a PIC reports an unexpected part ID, or a programmed word reads back different
    /// from what was written.
    /// </summary>
    public class ProgrammingException : Exception
    {
        public ProgrammingException(string message) : base(message)
        {
        }
    }
}
