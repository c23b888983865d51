using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Garvatec.Windows
{
    /// <summary>
    /// Keeps one instance of the desktop per user: the first instance holds a loopback port; a later
    /// instance finds the port taken, sends its command line there and ends, and the first instance
    /// hands that command line to its NewInstanceHandler.
    /// </summary>
    internal sealed class SingleInstance : IDisposable
    {
        private readonly TcpListener m_Listener;
        private readonly NewInstanceHandler m_Handler;

        private SingleInstance(TcpListener listener, NewInstanceHandler handler)
        {
            m_Listener = listener;
            m_Handler = handler;
            new Thread(Listen) { IsBackground = true, Name = "Single instance" }.Start();
        }

        /// <summary>
        /// The instance lock, or null when another instance holds it (it has then been told of args).
        /// </summary>
        public static SingleInstance TryStart(int port, string[] args, NewInstanceHandler handler)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.ExclusiveAddressUse = true;
            try
            {
                listener.Start();
                return new SingleInstance(listener, handler);
            }
            catch (SocketException)
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    using (StreamWriter writer = new StreamWriter(client.GetStream(), Encoding.UTF8))
                    {
                        writer.Write(string.Join("\n", args));
                    }
                }
                return null;
            }
        }

        public void Dispose()
        {
            m_Listener.Stop();
        }

        private void Listen()
        {
            while (true)
            {
                try
                {
                    using (TcpClient client = m_Listener.AcceptTcpClient())
                    using (StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8))
                    {
                        string text = reader.ReadToEnd();
                        m_Handler(text.Length == 0 ? new string[0] : text.Split('\n'));
                    }
                }
                catch (SocketException)
                {
                    return; // stopped
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
