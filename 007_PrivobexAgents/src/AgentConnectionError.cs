/*
 * Codes for why an agent connection failed. Each member has an explicit number, and Unknown is 0,
 * the default value of an unset field.
 */
namespace Privobex.Agents
{
    public enum AgentConnectionError
    {
        Unknown = 0,
        BadHandshake = 1,
        BadCertificate = 2,
        BadEncryptionKey = 3,
        ConnectionRefused = 4,
        DestinationUnreachable = 5,
        ConnectionDropped = 6,
        UnknownCommand = 7,
        SerializationError = 8,
        WrongServerType = 9,
        CouldNotConnect = 10,
        CredentialMismatch = 11,
        FeatureDisabled = 12,
        AgentUpdateFailed = 13
    }
}
