using System;

namespace ElreTro.Pdf
{
    /// <summary>
    /// Wird geworfen, wenn eine E-Rechnung nicht gelesen werden kann.
    /// </summary>
    public sealed class ERechnungLeseException : Exception
    {
        /// <summary>
        /// Carries only a message.
        /// </summary>
        public ERechnungLeseException(string meldung)
            : base(meldung) { }

        /// <summary>
        /// Keeps the underlying cause as the inner exception.
        /// </summary>
        public ERechnungLeseException(string meldung, Exception innere)
            : base(meldung, innere) { }
    }
}
