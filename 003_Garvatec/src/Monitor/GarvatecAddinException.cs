using System;

namespace Garvatec.Monitor
{
    /// <summary>
    /// An exception raised from within an add-in.
    /// </summary>
    internal class GarvatecAddinException : GarvatecException
    {
        /// <summary>
        /// Constructor for use when throwing add-in exceptions
        /// </summary>
        public GarvatecAddinException(Type addInType, string message, Exception innerException)
            : base(message, innerException)
        {
            // The type is stored as given, without a null check. The message and inner exception
            // are passed to GarvatecException.
            AddInType = addInType;
        }

        /// <summary>
        /// The add-in type where the exception occurred
        /// </summary>
        public Type AddInType
        {
            get;
            private set;
        }
    }
}
