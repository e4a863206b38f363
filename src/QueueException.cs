/*
 * Defines two serializable exception types. Both derive directly from Exception, so catching
 * QueueException does not catch a QueueConnectException.
 */
namespace Pulse.IO
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    public class QueueException : Exception
    {
        public QueueException() { }
        public QueueException(string message) : base(message) { }
        public QueueException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// Serialization constructor needed for the type to be deserialized.
        /// </summary>
        protected QueueException(
         SerializationInfo info,
         StreamingContext context)
            : base(info, context) { }
    }

    [Serializable]
    public class QueueConnectException : Exception
    {
        /// <summary>
        /// With no arguments, the message is the same text AmqpQueue passes for setup failures.
        /// </summary>
        public QueueConnectException() : base("Unable to connect to queue") { }
        public QueueConnectException(string message) : base(message) { }
        public QueueConnectException(string message, Exception inner) : base(message, inner) { }
        protected QueueConnectException(
          SerializationInfo info,
          StreamingContext context)
            : base(info, context) { }
    }
}
