/*
 * Exception for unit communication failures; the second constructor snapshots the diagnostics
 * text, and otherwise Diagnostics is empty.
 */
using System;
using System.Text;

namespace TelreNex
{
    public class TortaRoException : Exception
    {
        public TortaRoException(string message) : base(message) { }
        public TortaRoException(string message, StringBuilder diagnostics) : base(message) { Diagnostics = diagnostics.ToString(); }

        public string Diagnostics { get; } = "";
    }
}
