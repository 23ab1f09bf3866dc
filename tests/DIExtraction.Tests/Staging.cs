using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using DICommon;
using DataImporterDAO;
using MySql.Data.MySqlClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DIExtraction.Tests
{
    /// <summary>
    /// The staging database of the shipped settings, with the shipped schema, and a fresh working
    /// folder (DIConst's paths are relative to it) for each test.
    /// </summary>
    public abstract class Staging : IDisposable
    {
        private static int lastImportID = (int)(DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond % 100000000) * 10;

        protected readonly string WorkFolder = Path.Combine(Path.GetTempPath(), "diextraction-tests", Guid.NewGuid().ToString("N"));

        static Staging()
        {
            using (var connection = Open())
            {
                new MySqlCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Settings", "staging-schema.sql")), connection).ExecuteNonQuery();
            }
        }

        protected Staging()
        {
            Directory.CreateDirectory(WorkFolder);
            Directory.SetCurrentDirectory(WorkFolder);
        }

        public virtual void Dispose()
        {
            Directory.SetCurrentDirectory(Path.GetTempPath());
        }

        protected static int NewImportID() => Interlocked.Increment(ref lastImportID);

        protected static MySqlConnection Open()
        {
            var connection = DbAccess.MySqlConnection(DIConfig.DIConfigInstance.DbConfig);
            connection.Open();
            return connection;
        }

        /// <summary>The rows of a query, each cell as text (null for NULL).</summary>
        protected static List<string[]> Rows(string sql, params object[] values)
        {
            using (var connection = Open())
            {
                var command = new MySqlCommand(sql, connection);
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                var rows = new List<string[]>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var row = new string[reader.FieldCount];
                        for (int i = 0; i < row.Length; i++)
                        {
                            row[i] = reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);
                        }
                        rows.Add(row);
                    }
                }
                return rows;
            }
        }

        protected string WriteFile(string relativePath, string text)
        {
            string path = Path.Combine(WorkFolder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>Waits until the condition holds, failing after the timeout.</summary>
        protected static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                Thread.Sleep(100);
            }
        }
    }
}
