/*
 * Sends one LogMessage as type code 11 by writing the text from ToLines as a single
 * length-prefixed string. The reader builds the message from the first line and adds each further
 * line as an exception.
 */
using System.IO;
using Garvatec.Monitor;

namespace Garvatec.Messaging.Net
{
    /// <summary>
    /// One log message on a live view channel, in the lines of the session file.
    /// </summary>
    public class LogMessageMessage : NetworkMessage
    {
        internal LogMessageMessage() : base(11) { }

        public LogMessageMessage(LogMessage message) : this()
        {
            Message = message;
        }

        public LogMessage Message { get; private set; }

        protected override void OnWrite(BinaryWriter writer)
        {
            writer.Write(Message.ToLines());
        }

        protected override void OnRead(BinaryReader reader)
        {
            // Both CRLF and LF endings are accepted and empty lines are dropped, so lines[0] is
            // the first non-empty line.
            string[] lines = reader.ReadString().Split(new[] { "\r\n", "\n" }, System.StringSplitOptions.RemoveEmptyEntries);
            Message = LogMessage.FromFields(PlainText.Split(lines[0]));
            for (int i = 1; i < lines.Length; i++)
                Message.AddException(PlainText.Split(lines[i]));
        }
    }
}
