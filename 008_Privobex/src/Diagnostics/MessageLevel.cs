namespace Privobex.Diagnostics
{
    public enum MessageLevel
    {
        Debug,
        Information,
        Warning,
        Error
    }
}
