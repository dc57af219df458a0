using System;

namespace AuraVSCommunications
{
    /// <summary>
    /// Thrown when an IDF string has the right length but a corrupt field.
    /// </summary>
    public class IDFParseException : Exception
    {
        public IDFParseException(string message) : base(message)
        {
        }

        public IDFParseException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
