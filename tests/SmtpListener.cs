using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LorleVik.Tests
{
    /// <summary>
    /// A plain SMTP listener on 127.0.0.1:25 that keeps the recipients and data of each message.
    /// </summary>
    sealed class SmtpListener : System.IDisposable
    {
        /// <summary>
        /// Start throws if port 25 is already taken or may not be bound.
        /// </summary>
        private readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, 25);
        public readonly List<string> Messages = new List<string>();

        public SmtpListener()
        {
            m_listener.Start();
            // A background thread, so it does not keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            // Dispose stops the listener, which makes AcceptTcpClient throw; the empty catch ends
            // the loop quietly.
            try
            {
                while (true)
                {
                    // One client at a time; every command gets the same fixed reply and none is
                    // checked.
                    using (TcpClient client = m_listener.AcceptTcpClient())
                    using (var reader = new StreamReader(client.GetStream()))
                    using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
                    {
                        var message = new StringBuilder();
                        writer.WriteLine("220 smtp.mail.example");
                        for (string line = reader.ReadLine(); line != null && !line.StartsWith("QUIT"); line = reader.ReadLine())
                        {
                            message.AppendLine(line);
                            if (line.StartsWith("DATA"))
                            {
                                writer.WriteLine("354 go on");
                                // Data ends at a line holding only "."; lines are kept as sent,
                                // with no dot unstuffing.
                                while ((line = reader.ReadLine()) != null && line != ".")
                                {
                                    message.AppendLine(line);
                                }
                            }
                            writer.WriteLine("250 ok");
                        }
                        // Locked because Single reads the list from the test thread.
                        lock (Messages)
                        {
                            Messages.Add(message.ToString());
                        }
                        writer.WriteLine("221 bye");
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Waits up to five seconds for the first message.
        /// </summary>
        public string Single()
        {
            // 50 waits of 100 ms give the five seconds; Count is read without the lock only to
            // poll.
            for (int wait = 0; wait < 50 && Messages.Count == 0; wait++)
            {
                Thread.Sleep(100);
            }
            lock (Messages)
            {
                // Null when no message, or more than one, has arrived.
                return Messages.Count == 1 ? Messages[0] : null;
            }
        }

        public void Dispose()
        {
            m_listener.Stop();
        }
    }
}
