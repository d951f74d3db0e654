/*
 * Serializable exception for extraction failures that records, besides the message, which file the
 * failure concerns.
 */
using System;

namespace CEActExtraction.Exceptions
{
    [Serializable()]
    public class ExtractionException : Exception
    {
        /// <summary>
        /// Set only by the two-argument constructor; stays null after the other two constructors.
        /// </summary>
        public string ErrFile { get; set; }

        public ExtractionException() : base() { }

        public ExtractionException(string message, string errFile) : base(message)
        {
            ErrFile = errFile;
        }

        public ExtractionException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
