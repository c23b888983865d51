using System;

namespace Privobex.Licensing
{
    /// <summary>The licence key is missing, invalid, expired or out of compliance.</summary>
    public class LicensingException : Exception
    {
        public LicensingException(string message) : base(message)
        {
        }
    }

    /// <summary>The licence key is not activated on this machine.</summary>
    public sealed class ActivationException : LicensingException
    {
        public ActivationException(string message) : base(message)
        {
        }
    }
}
