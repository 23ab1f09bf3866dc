namespace DataImporterDAO
{
    /// <summary>
    /// Connection settings of a database: the staging MariaDB (DIConfig) or the Mirovel SQL Server (MirovelConfig).
    /// </summary>
    public class DbConfig
    {
        public string Server { get; set; }
        public int Port { get; set; }
        public string Database { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        /// <summary>Command timeout in seconds.</summary>
        public int CommandTimeout { get; set; }
    }
}
