namespace Garvatec.Monitor
{
    /// <summary>
    /// The first line of a session file: a fixed word and the format version.
    /// </summary>
    public static class FileHeader
    {
        public const string Magic = "GARVATEC-SESSION";
        public const int DefaultMajorVersion = 1;
        public const int DefaultMinorVersion = 0;
    }
}
