/*
 * Exception thrown by Killer.KillAllOrThrow when KillAll reports that some processes did not exit.
 * The parameterless constructor uses DefaultMessage, and the protected constructor lets
 * serialization rebuild it.
 */
namespace Calmezo.Connector.InstallUtil
{
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.Serialization;

    [Serializable]
    [ComVisible(true)]
    public class KillAllFailedException : ApplicationException
    {
        public const string DefaultMessage = "Some processes was not killed.";

        public KillAllFailedException() : base(DefaultMessage)
        {
        }

        public KillAllFailedException(string message) : base(message)
        {
        }

        public KillAllFailedException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected KillAllFailedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

    }
}
