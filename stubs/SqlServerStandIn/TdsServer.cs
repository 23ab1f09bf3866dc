// Stand-in for the Mirovel DMS's SQL Server, written for this project: it is not the real server.
// It speaks enough TDS 7.4 for System.Data.SqlClient and runs every statement on MariaDB.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStandIn
{
    /// <summary>
    /// Listens on 127.0.0.1 and serves each client connection on its own thread. Every
    /// connection gets its own MariaDB session, opened with the given connection string.
    /// </summary>
    public sealed class TdsServer : IDisposable
    {
        private readonly int requestedPort;
        private readonly string mariaDbConnectionString;
        private readonly List<TdsSession> sessions = new List<TdsSession>();
        private TcpListener listener;
        private volatile bool stopped;

        public TdsServer(int port, string mariaDbConnectionString)
        {
            requestedPort = port;
            this.mariaDbConnectionString = mariaDbConnectionString;
        }

        /// <summary>The port listened on, known once Start has run (port 0 picks a free one).</summary>
        public int Port { get; private set; }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, requestedPort);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Thread acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "TdsServer accept" };
            acceptThread.Start();
        }

        private void AcceptLoop()
        {
            while (!stopped)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    break;
                }
                client.NoDelay = true;
                TdsSession session = new TdsSession(client, mariaDbConnectionString);
                lock (sessions)
                {
                    sessions.Add(session);
                }
                Thread thread = new Thread(() =>
                {
                    session.Run();
                    lock (sessions)
                    {
                        sessions.Remove(session);
                    }
                }) { IsBackground = true, Name = "TdsServer session" };
                thread.Start();
            }
        }

        public void Dispose()
        {
            stopped = true;
            try
            {
                listener?.Stop();
            }
            catch (Exception)
            {
            }
            lock (sessions)
            {
                foreach (TdsSession session in sessions)
                {
                    session.Close();
                }
                sessions.Clear();
            }
        }
    }
}
