namespace Privobex.Diagnostics
{
    /// <summary>
    /// Receives log messages; <see cref="LogSink"/> adds the level-named writers.
    /// </summary>
    public interface ILogSink
    {
        void Log(IMessage message);
    }
}
