using System;
using Garvatec.Analyst.Data;

namespace Garvatec.Monitor
{
    /// <summary>
    /// One message of a session.
    /// </summary>
    public sealed class LogMessage
    {
        public LogMessage()
        {
            Exceptions = new ExceptionInfo[0];
            ThreadInfo = new ThreadInfo();
        }

        public Guid Id { get; set; }
        public long Sequence { get; set; }
        public DateTimeOffset TimeStamp { get; set; }
        public LogMessageSeverity Severity { get; set; }
        public string LogSystem { get; set; }
        public string CategoryName { get; set; }
        public string User { get; set; }
        public string Caption { get; set; }
        public string Description { get; set; }
        public string Details { get; set; }
        public string MethodName { get; set; }
        public string ClassName { get; set; }
        public string FileName { get; set; }
        public int LineNumber { get; set; }
        public ThreadInfo ThreadInfo { get; set; }
        public ExceptionInfo[] Exceptions { get; set; }

        public int ThreadId { get { return ThreadInfo.ThreadId; } }
        public string ThreadName { get { return ThreadInfo.ThreadName; } }
        public bool HasException { get { return Exceptions.Length > 0; } }

        /// <summary>
        /// The message's record lines: "M" with its fields, then one "X" per exception.
        /// </summary>
        internal string ToLines()
        {
            string line = PlainText.Line("M", Sequence, Id, TimeStamp, Severity, LogSystem, CategoryName, User, Caption, Description, Details,
                MethodName, ClassName, FileName, LineNumber, ThreadInfo.ThreadId, ThreadInfo.ThreadName, ThreadInfo.DomainId,
                ThreadInfo.DomainName, ThreadInfo.IsBackground, ThreadInfo.IsThreadPoolThread);
            foreach (ExceptionInfo exception in Exceptions)
            {
                line += Environment.NewLine + PlainText.Line("X", Sequence, exception.TypeName, exception.Message, exception.Source, exception.StackTrace);
            }
            return line;
        }

        internal static LogMessage FromFields(string[] f)
        {
            return new LogMessage
            {
                Sequence = long.Parse(f[1]),
                Id = new Guid(f[2]),
                TimeStamp = (DateTimeOffset)PlainText.FromText(typeof(DateTimeOffset), f[3]),
                Severity = (LogMessageSeverity)PlainText.FromText(typeof(LogMessageSeverity), f[4]),
                LogSystem = f[5],
                CategoryName = f[6],
                User = f[7],
                Caption = f[8],
                Description = f[9],
                Details = f[10],
                MethodName = f[11],
                ClassName = f[12],
                FileName = f[13],
                LineNumber = int.Parse(f[14]),
                ThreadInfo = new ThreadInfo
                {
                    ThreadId = int.Parse(f[15]),
                    ThreadName = f[16],
                    DomainId = int.Parse(f[17]),
                    DomainName = f[18],
                    IsBackground = bool.Parse(f[19]),
                    IsThreadPoolThread = bool.Parse(f[20])
                }
            };
        }

        internal void AddException(string[] f)
        {
            ExceptionInfo[] chain = new ExceptionInfo[Exceptions.Length + 1];
            Exceptions.CopyTo(chain, 0);
            chain[Exceptions.Length] = new ExceptionInfo { TypeName = f[2], Message = f[3], Source = f[4], StackTrace = f[5] };
            Exceptions = chain;
        }
    }
}
