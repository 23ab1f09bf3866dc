// Stand-in for the Mirovel DMS's SQL Server, written for this project: it is not the real server.
// Reads standin.json beside the executable, starts the TDS server and runs until killed.
using System;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        /// <summary>
        /// The default port is 14330, not SQL Server's usual 1433, so a client must name it.
        /// standin.json can change the port along with the MariaDB connection string.
        /// </summary>
        private const int DefaultPort = 14330;
        private const string DefaultMariaDb = "Server=127.0.0.1;Port=3306;Database=DOCUMENT;Uid=diuser;Pwd=dipass;SslMode=None;CharSet=utf8mb4";

        public static int Main(string[] args)
        {
            int port = DefaultPort;
            string mariaDb = DefaultMariaDb;
            string settingsPath = Path.Combine(AppContext.BaseDirectory, "standin.json");
            if (File.Exists(settingsPath))
            {
                using (JsonDocument settings = JsonDocument.Parse(File.ReadAllText(settingsPath)))
                {
                    if (settings.RootElement.TryGetProperty("Port", out JsonElement portElement))
                    {
                        port = portElement.GetInt32();
                    }
                    if (settings.RootElement.TryGetProperty("MariaDb", out JsonElement mariaDbElement)
                        && !string.IsNullOrEmpty(mariaDbElement.GetString()))
                    {
                        mariaDb = mariaDbElement.GetString();
                    }
                }
            }

            using (TdsServer server = new TdsServer(port, mariaDb))
            {
                server.Start();
                Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Port);
                ManualResetEvent stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stop.Set();
                };
                AppDomain.CurrentDomain.ProcessExit += (sender, e) => stop.Set();
                stop.WaitOne();
            }
            return 0;
        }
    }
}
