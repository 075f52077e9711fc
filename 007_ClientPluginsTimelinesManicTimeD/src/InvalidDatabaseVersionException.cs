/*
 * Exception type with the usual constructors: no arguments, a message, or a message with an inner
 * exception.
 */
using System;
using System.Runtime.Serialization;

namespace ClientPlugins.Timelines.ManicTimeDatabase
{
    [Serializable]
    public class InvalidDatabaseVersionException : Exception
    {
        public InvalidDatabaseVersionException()
        {
        }

        public InvalidDatabaseVersionException(string message)
            : base(message)
        {
        }

        public InvalidDatabaseVersionException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Rebuilds the exception from SerializationInfo so it can be deserialized, as the
        /// Serializable attribute requires.
        /// </summary>
        protected InvalidDatabaseVersionException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
        }
    }
}
