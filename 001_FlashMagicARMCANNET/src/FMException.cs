/*
 * Exception that carries an Errors code with its message; ToString reports both, and the code
 * stays ERROR_GENERIC unless a constructor sets it.
 */
using System;

namespace FlashMagicARMCANNET
{
    public class FMException : Exception
    {
        public Errors Error = Errors.ERROR_GENERIC;

        public FMException()
            : base()
        {
        }

        public FMException(Errors Error, string Message)             
            : base(Message)
        {
            this.Error = Error;
        }

        /// <summary>
        /// Used when only a code is known, so the message falls back to a fixed placeholder text.
        /// </summary>
        public FMException(Errors Error) : base("Unknown error")
        {
            this.Error = Error;
        }

        public override string ToString()
        {
            // Error is an enum, so it prints by member name, giving text like "Unknown error
            // (ERROR_GENERIC)".
            return string.Format("{0} ({1})", Message, Error);
        }
    }
}
