using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace Garvatec.Monitor
{
    /// <summary>
    /// Writes a session file: the format line, the summary ("H"), the loaded assemblies ("A"), the
    /// metric definitions known so far ("D", "V"), then messages ("M", "X") and samples ("S", "E") as
    /// they come, and at the end the final status ("F"). Every line is flushed at once, so readers see
    /// a running session as far as it got.
    /// </summary>
    internal sealed class SessionFileWriter
    {
        private readonly StreamWriter m_Writer;

        public SessionFileWriter(string fileName, SessionSummary summary, IEnumerable<string> definitions)
        {
            FileName = fileName;
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            m_Writer = new StreamWriter(new FileStream(fileName, FileMode.CreateNew, FileAccess.Write, FileShare.Read), new UTF8Encoding(false));
            m_Writer.AutoFlush = true;

            m_Writer.WriteLine(PlainText.Line(FileHeader.Magic, FileHeader.DefaultMajorVersion, FileHeader.DefaultMinorVersion));
            PlainText.WriteProperties(m_Writer, "H", summary);

            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                AssemblyName name = assembly.GetName();
                string location = assembly.IsDynamic ? null : assembly.Location;
                m_Writer.WriteLine(PlainText.Line("A", name.FullName, name.Name, name.CultureName, name.Version,
                    name.ProcessorArchitecture, assembly.ImageRuntimeVersion, location, assembly.GlobalAssemblyCache, DateTimeOffset.Now));
            }

            foreach (string definition in definitions)
                m_Writer.WriteLine(definition);
        }

        public string FileName { get; private set; }

        public void WriteLine(string line)
        {
            m_Writer.WriteLine(line);
        }

        public void Close(SessionSummary summary)
        {
            m_Writer.WriteLine(PlainText.Line("F", summary.Status, summary.EndDateTime));
            m_Writer.Dispose();
        }
    }
}
