/*
 * Base of the extraction tests: it creates the staging schema once, gives each test a fresh
 * working folder that becomes the current directory, and hands out import IDs. Its helpers open
 * staging connections, run parameterized SQL, write files, create an import with one mapped source
 * category and its metadata, read staged documents, metadata values and errors back as strings,
 * and poll for a condition. Tests run one at a time for the whole assembly, which the shared
 * current directory requires.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DICommon;
using DataImporterDAO;
using DataImporterDAO.DIEnum;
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
        /// <summary>
        /// Seconds since year 1, kept to the last eight digits and multiplied by 10. For example,
        /// 123,456,789 s gives 23,456,789, then 234,567,890, and the first NewImportID returns
        /// 234,567,891. The largest start, 999,999,990, still fits in an int.
        /// </summary>
        private static int lastImportID = (int)(DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond % 100000000) * 10;

        /// <summary>
        /// A new GUID-named folder under the temp path for each test instance.
        /// </summary>
        protected readonly string WorkFolder = Path.Combine(Path.GetTempPath(), "diextraction-tests", Guid.NewGuid().ToString("N"));

        static Staging()
        {
            using (var connection = Open())
            {
                // Runs the staging schema script on the staging database once, when the class is
                // first used.
                new MySqlCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Settings", "staging-schema.sql")), connection).ExecuteNonQuery();
            }
        }

        protected Staging()
        {
            Directory.CreateDirectory(WorkFolder);
            // The current directory is process-wide, so relative paths used by the code under test
            // resolve in this test's folder only because the assembly attribute above makes tests
            // run one at a time.
            Directory.SetCurrentDirectory(WorkFolder);
        }

        public virtual void Dispose()
        {
            // Moves off the working folder so it is no longer current; its files stay on disk.
            Directory.SetCurrentDirectory(Path.GetTempPath());
        }

        /// <summary>
        /// An atomic increment, so each call gets the next ID.
        /// </summary>
        protected static int NewImportID() => Interlocked.Increment(ref lastImportID);

        protected static MySqlConnection Open()
        {
            // The caller owns the open connection and must dispose of it.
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
                    // Values bind positionally as @p0, @p1 and so on; a statement without a result
                    // set, such as an UPDATE, returns an empty list.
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
                            // Invariant culture makes values render the same under any machine
                            // locale, for example 1234.5000 with a dot.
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
            // Creates any missing parent folders first, since relativePath may include subfolders.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Stores the import's configuration, a source filing category mapped to a portal one and
        /// the source category's metadata (label, type, settings JSON); returns the metadata ids.
        /// </summary>
        protected static int[] CreateImport(int importID, object config, params (string Label, MetadataTypeEnum? Type, string Settings)[] metadata)
        {
            DbAccess.InsertConfiguration(importID, config);
            using (var connection = Open())
            {
                int portal = DbAccess.InsertFilingCategory("Portal", importID, connection);
                // Every document of these imports is filed under the single source category
                // SOURCE.
                int source = DbAccess.InsertFilingCategory(SourceCategory, importID, connection);
                DbAccess.InsertMappingFilingCategory(source, portal, connection);
                // Settings are passed as given, and the returned ids follow the order of metadata.
                return metadata.Select(m => DbAccess.InsertMetadata(m.Label, source.ToString(), null, m.Settings, importID, connection, m.Type)).ToArray();
            }
        }

        protected const string SourceCategory = "SOURCE";

        /// <summary>The import's documents as "name|extension|path|category|status", oldest first.</summary>
        protected static List<string> Documents(int importID)
        {
            // CONCAT_WS joins the fields with '|', and '-' replaces a missing category or status.
            return Rows("SELECT CONCAT_WS('|', d.name, d.extension, d.path, COALESCE(c.id_dms, '-'), COALESCE(d.import_status, '-')) FROM document d " +
                "LEFT JOIN filing_category c ON c.id = d.id_filing_category WHERE d.import_id = @p0 ORDER BY d.id", importID).Select(r => r[0]).ToList();
        }

        /// <summary>The values of the import's document metadata as "document name:metadata label=value".</summary>
        protected static List<string> MetadataValues(int importID)
        {
            // One row per metadata value, in insertion order, with NULL values shown as the text
            // NULL.
            return Rows("SELECT CONCAT(d.name, ':', m.id_dms, '=', COALESCE(v.value, 'NULL')) FROM document_metadata v JOIN document d ON d.id = v.id_document " +
                "JOIN metadata m ON m.id = v.id_metadata WHERE d.import_id = @p0 ORDER BY v.id", importID).Select(r => r[0]).ToList();
        }

        /// <summary>The import's errors as "document name:message".</summary>
        protected static List<string> Errors(int importID)
        {
            return Rows("SELECT CONCAT(d.name, ':', e.message) FROM document_error e JOIN document d ON d.id = e.id_document " +
                "WHERE d.import_id = @p0 ORDER BY e.id", importID).Select(r => r[0]).ToList();
        }

        /// <summary>Waits until the condition holds, failing after the timeout.</summary>
        protected static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            // Checks the condition every 100 ms; with the default 20 seconds, that is about 200
            // checks before the assertion fails.
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                Thread.Sleep(100);
            }
        }
    }
}
