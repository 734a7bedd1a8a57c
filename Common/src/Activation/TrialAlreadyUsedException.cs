/*
 * Defines a serializable exception for a trial that has already been used, with the standard
 * message, inner-exception and serialization constructors all passing straight to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace Prisafen.CloudBackup.Common.Activation
{
    [Serializable]
    public class TrialAlreadyUsedException : Exception
    {
        public TrialAlreadyUsedException() : base()
        {
        }

        public TrialAlreadyUsedException(string message) : base(message)
        {
        }

        public TrialAlreadyUsedException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Rebuilds the exception from serialized data, so it can cross serialization boundaries
        /// along with the [Serializable] attribute.
        /// </summary>
        protected TrialAlreadyUsedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
