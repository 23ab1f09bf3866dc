/*
 * Runs the Mirovel extraction end to end: each test writes source rows straight into the DOCUMENT
 * database, the extracter reads them back through a TDS server that the static constructor starts
 * once, and the outcome is checked in the staging tables. Every test has its own import ID and a
 * root path built from it, and that root is appended to each source id so all tests can share the
 * DOCUMENT tables. A test adds documents and variables, calls CreateImport to store the
 * configuration and categories, then calls Extract. A later run reuses the import ID with a fresh
 * dashboard. Staged, MetadataValues, Errors and Rows read the result back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DICommon;
using DataImporterDAO;
using DataImporterDAO.DIEnum;
using MySql.Data.MySqlClient;
using SqlServerStandIn;
using Xunit;

namespace DIExtraction.Tests
{
    /// <summary>
    /// The Mirovel job against the SQL Server stand-in, whose tables live in the MariaDB database DOCUMENT.
    /// </summary>
    public class MirovelTests : Staging
    {
        /// <summary>
        /// Shared by every test of the class: it is built once in the static constructor with port
        /// 0 and the DOCUMENT connection, and each test's configuration reads the port it actually
        /// listens on from Server.Port.
        /// </summary>
        private static readonly TdsServer Server;
        /// <summary>
        /// The staging connection string with only the database switched to DOCUMENT, so the source
        /// tables sit on the same MariaDB server and use the same credentials as the staging data.
        /// </summary>
        private static readonly string DocumentDb;

        private readonly DashboardViewModel dashboard = new DashboardViewModel { ImportID = NewImportID() };
        private readonly string root;
        private readonly MirovelConfig config;

        static MirovelTests()
        {
            DbConfig staging = DIConfig.DIConfigInstance.DbConfig;
            DocumentDb = new MySqlConnectionStringBuilder(DbAccess.MySqlConnection(staging).ConnectionString) { Database = "DOCUMENT" }.ConnectionString;
            // The Mirovel schema script runs on DOCUMENT before the TDS server is started.
            Document(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "mirovel-schema.sql")));
            Server = new TdsServer(0, DocumentDb);
            Server.Start();
        }

        public MirovelTests()
        {
            // The helpers append this suffix to every source id. For example, import 234567891
            // gives "/R234567891", so document "D1" is stored as "D1/R234567891"; Staged strips
            // the suffix again.
            root = "/R" + dashboard.ImportID;
            config = new MirovelConfig
            {
                DbConfig = new DbConfig { Server = "127.0.0.1", Port = Server.Port, Database = "DOCUMENT", User = "importer", Password = "any", CommandTimeout = 30 },
                RootPaths = new List<RootPath> { new RootPath { Path = root } }
            };
        }

        private static void Document(string sql, params object[] values)
        {
            // Each call opens its own connection to DOCUMENT and binds values positionally as @p0,
            // @p1 and so on; the method is static so that the static constructor can run the
            // schema script with it.
            using (var connection = new MySqlConnection(DocumentDb))
            {
                connection.Open();
                var command = new MySqlCommand(sql, connection);
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                command.ExecuteNonQuery();
            }
        }

        /// <summary>A Mirovel document of the test's root path (a version when parent is given).</summary>
        private void AddMirovelDocument(string id, string path, string name, string created, string updated = null, string parent = null, string version = "")
        {
            // Column order of doc_documents: id, root, path, name, extension (always '.pdf' here),
            // creation date, update date, version and parent id. The root is appended to a given
            // parent as well, so a version points at its parent within the same test.
            Document("INSERT INTO doc_documents VALUES (@p0, @p1, @p2, @p3, '.pdf', @p4, @p5, @p6, @p7)", id + root, root, path, name, created, updated, version, parent == null ? null : parent + root);
        }

        private void AddVariable(string id, string name, string value, decimal? number = null, string date = null)
        {
            // A variable carries its value in one of three columns (text, number or date), and the
            // other two stay NULL.
            Document("INSERT INTO doc_variable VALUES (@p0, @p1, @p2, @p3, @p4)", id + root, name, value, number, date);
        }

        /// <summary>Stores the configuration and maps each source category (label) to one portal category with the given metadata.</summary>
        private void CreateImport(string[] categories, params (string Label, MetadataTypeEnum? Type)[] metadata)
        {
            // The configuration is stored first, with whatever root path, date range or document
            // paths the test set on config before the call.
            DbAccess.InsertConfiguration(dashboard.ImportID, config);
            using (var connection = Open())
            {
                // One portal category receives every source category. Each source category gets
                // its own copy of the metadata, so two categories with three labels yield six
                // metadata rows.
                int portal = DbAccess.InsertFilingCategory("Portal", dashboard.ImportID, connection);
                foreach (string category in categories)
                {
                    int source = DbAccess.InsertFilingCategory(category, dashboard.ImportID, connection);
                    DbAccess.InsertMappingFilingCategory(source, portal, connection);
                    foreach (var (label, type) in metadata)
                    {
                        DbAccess.InsertMetadata(label, source.ToString(), null, "", dashboard.ImportID, connection, type);
                    }
                }
            }
        }

        /// <summary>Runs the extraction with the test's dashboard, or for a later run of the import with a new one; returns the dashboard used.</summary>
        private DashboardViewModel Extract(bool laterRun = false)
        {
            // A later run shares the import ID, its staged rows and its saved configuration, but
            // its counters start on a fresh dashboard, so assertions about that run must read the
            // returned dashboard.
            var run = laterRun ? new DashboardViewModel { ImportID = dashboard.ImportID } : dashboard;
            // The first argument is the staging database; the second is the Mirovel source,
            // reached through the TDS server.
            new MirovelDataExtracter().ExtractDocuments(DIConfig.DIConfigInstance.DbConfig, config, run);
            return run;
        }

        /// <summary>The import's documents as "id_source|name|extension|parent's id_source|version|status".</summary>
        private List<string> Staged()
        {
            // REPLACE drops the root suffix from ids and names, '-' stands for a missing parent,
            // version or status, and ordering by d.id gives insertion order.
            return Rows("SELECT CONCAT_WS('|', REPLACE(d.id_source, @p1, ''), REPLACE(d.name, @p1, ''), d.extension, COALESCE(REPLACE(p.id_source, @p1, ''), '-'), COALESCE(d.version, '-'), " +
                "COALESCE(d.import_status, '-')) FROM document d LEFT JOIN document p ON p.id = d.parent_id WHERE d.import_id = @p0 ORDER BY d.id", dashboard.ImportID, root)
                .Select(r => r[0]).ToList();
        }

        [Fact]
        public void ExtractsDocumentsWithVersionsCommentsAndMetadata()
        {
            // D1 has an update time with milliseconds (.250), V1 is a version of D1, and D2 has no
            // update date.
            AddMirovelDocument("D1", "INVOICES/", "Invoice", "2021-03-01 09:00:00", "2021-03-04 10:00:00.250");
            AddMirovelDocument("V1", "INVOICES/", "Invoice", "2021-03-01 09:00:00", "2021-03-02 10:00:00", parent: "D1", version: "1");
            AddMirovelDocument("D2", "INVOICES/", "Receipt", "2021-03-02 08:00:00");
            AddVariable("V1", "title", "Invoice March");
            AddVariable("V1", "amount", null, 1234.5m);
            AddVariable("V1", "due", null, date: "2021-04-30 00:00:00");
            AddVariable("D2", "title", "N/A");
            // The comment list is XML; the staged comment joins date, user and value as "[date]
            // user : value".
            Document("INSERT INTO doc_comment VALUES (@p0, @p1)", "D1" + root,
                "<Comments><CommentList><Comment><Date>2021-03-04</Date><User>jdoe</User><Value>rÃ©sumÃ© checked</Value></Comment></CommentList></Comments>");
            // This line maps the source value N/A to Unknown; the path is relative to the working
            // folder that Staging makes current.
            WriteFile("Mapping/ReplaceValues.csv", "N/A;Unknown\n");
            // title has no type, amount is numeric and due is a date. CreationDateMirovel has no
            // variable in doc_variable, and the assertions show it filled from the document's
            // creation date.
            CreateImport(new[] { root + "/INVOICES/" }, ("title", null), ("amount", MetadataTypeEnum.Number), ("due", MetadataTypeEnum.DateTime), ("CreationDateMirovel", null));

            Extract();

            // Each document is a parent row followed by numbered child rows. D2 gets one child,
            // CD2, as version 1. D1 gets V1 as 1, CV1 as 2 and CD1 as 3. D2, whose only date is
            // before D1's update, comes first.
            Assert.Equal(new[]
                {
                    "D2|Receipt|.pdf|-|-|-", "D2|CD2|.pdf|D2|1|-",
                    "D1|Invoice|.pdf|-|-|-", "V1|Invoice|.pdf|D1|1|-", "V1|CV1|.pdf|D1|2|-", "D1|CD1|.pdf|D1|3|-"
                }, Staged());
            // Each label appears once per document name. Receipt's title N/A became Unknown, and
            // its missing amount and due stay NULL. Invoice shows V1's variables, with the number
            // at four decimals and dates cut to the day.
            Assert.Equal(new[]
                {
                    "Receipt:title=Unknown", "Receipt:amount=NULL", "Receipt:due=NULL", "Receipt:CreationDateMirovel=2021-03-02",
                    "Invoice:title=Invoice March", "Invoice:amount=1234.5000", "Invoice:due=2021-04-30", "Invoice:CreationDateMirovel=2021-03-01"
                }, MetadataValues(dashboard.ImportID));
            Assert.Equal(new[] { "[2021-03-04] jdoe : résumé checked" },
                Rows("SELECT c.comment FROM document_comment c JOIN document d ON d.id = c.id_document WHERE d.import_id = @p0", dashboard.ImportID).Select(r => r[0]));
            // Versions are not counted: two documents in total, both extracted and none in error.
            Assert.Equal((2, 2, 2, 0, true, true), (dashboard.NbDocsTotal, dashboard.NbDocstoImportTotal, dashboard.NbDocsExtracted, dashboard.NbDocsErrorExtraction, dashboard.StartImport, dashboard.EndExtraction));
            Assert.Equal(DICommon.Resources.Resource.DataImporterUI_Message_EndExtraction, dashboard.Messages.Last().Message);
            // The root path resumes 100 ms after the last document extracted.
            var saved = (MirovelConfig)DbAccess.GetConfigurationByImportID(dashboard.ImportID).SerializedConfig;
            Assert.Equal("2021-03-04 10:00:00.350", saved.RootPaths.Single().ImportFromDate);
        }

        [Fact]
        public void ReadsPagesOfAHundredDocumentsNumbersVersionsAmongAllAndReadsMetadataWithoutSettings()
        {
            // Inserts P1 to P101 from MariaDB's seq_1_to_101 sequence, created one minute apart
            // from 2021-01-01 00:01, all under the test's root.
            Document("INSERT INTO doc_documents SELECT CONCAT('P', seq, @p0), @p0, 'INVOICES/', 'Page', '.pdf', '2021-01-01' + INTERVAL seq MINUTE, NULL, '', NULL FROM seq_1_to_101", root);
            AddMirovelDocument("V1", "INVOICES/", "Page", "2021-01-01", "2021-02-01", parent: "P1", version: "1");
            AddMirovelDocument("V2", "INVOICES/", "Page", "2021-01-01", "2021-03-01", parent: "P1", version: "2");
            AddVariable("P1", "title", "First");
            using (var source = DbAccess.SqlConnection(config.DbConfig))
            {
                source.Open();
                // Reads the page starting at 1 and the page starting at 101. They hold 100 and 1
                // documents, 101 distinct ids together, so a page holds 100 and P1's two versions
                // are not among them.
                var pages = new[] { 1, 101 }.Select(start => DbAccessMirovel.GetSourceDocuments(source, root, start, null, null, config).Select(d => d.IdSource).ToList()).ToList();
                Assert.Equal((100, 1, 101), (pages[0].Count, pages[1].Count, pages[0].Union(pages[1]).Count()));
                // Only V2 is updated after 2021-02-15, yet it keeps number 2 because V1 counts in
                // the numbering.
                Assert.Equal(new int?[] { 2 }, DbAccessMirovel.GetDocumentVersions(source, "P1" + root, "2021-02-15", 30).Select(v => v.Version));
                // The metadata has only its label set and no settings, and it still reads P1's
                // title.
                Assert.Equal("First", DbAccessMirovel.GetDocumentMetadatas(source, "P1" + root, new List<Metadata> { new Metadata { IdDMS = "title" } }, 30, new Document()).Single().MetaValue);
            }
        }

        [Fact]
        public void GivesTheLongestCategoryUnderAWildcardPathAndStagesDocumentsWithoutOneInError()
        {
            // StartWith makes ARCHIVE/ a prefix, so every path under it is read; INVOICES/ then
            // falls outside the document paths, and I1 is never staged.
            config.DocPaths.Add(new MirovelConfig.DocPath { Value = "ARCHIVE/", StartWith = "true" });
            AddMirovelDocument("A1", "ARCHIVE/2020/JAN/", "January", "2021-01-10 09:00:00");
            AddMirovelDocument("A2", "ARCHIVE/OTHER/", "Other", "2021-01-11 09:00:00");
            // A3's path differs from the category only in letter case.
            AddMirovelDocument("A3", "Archive/2020/Feb/", "February", "2021-01-11 10:00:00");
            AddMirovelDocument("I1", "INVOICES/", "Invoice", "2021-01-12 09:00:00");
            CreateImport(new[] { root + "/ARCHIVE/", root + "/ARCHIVE/2020/" });
            // Renames the ARCHIVE/ category to INVOICES/, so the only category left under the
            // wildcard is ARCHIVE/2020/ and A2 matches none.
            Rows("UPDATE filing_category SET id_dms = @p1 WHERE import_id = @p0 AND id_dms = @p2", dashboard.ImportID, root + "/INVOICES/", root + "/ARCHIVE/");

            Extract();

            // A1 and A3 go to ARCHIVE/2020/, the longest category their paths start with (A3
            // regardless of case). Other gets no category, status 1 and no child row.
            Assert.Equal(new[] { "January|" + root + "/ARCHIVE/2020/|-", "CA1|" + root + "/ARCHIVE/2020/|-", "Other|-|1", "February|" + root + "/ARCHIVE/2020/|-", "CA3|" + root + "/ARCHIVE/2020/|-" },
                Rows("SELECT CONCAT_WS('|', REPLACE(d.name, @p1, ''), COALESCE(c.id_dms, '-'), COALESCE(d.import_status, '-')) FROM document d " +
                    "LEFT JOIN filing_category c ON c.id = d.id_filing_category WHERE d.import_id = @p0 ORDER BY d.id", dashboard.ImportID, root).Select(r => r[0]));
            Assert.Equal(new[] { "Other:" + DICommon.Resources.Resource.DataImporter_ErrorWhileExtraction + DICommon.Resources.Resource.DataImporter_DataExtracter_NoFilingCategoryFound },
                Errors(dashboard.ImportID));
            // Three documents counted, two extracted, one in error.
            Assert.Equal((3, 2, 1), (dashboard.NbDocsTotal, dashboard.NbDocsExtracted, dashboard.NbDocsErrorExtraction));
        }

        [Fact]
        public void SecondRunSkipsUnchangedDocumentsAndUpdatesModifiedOnes()
        {
            AddMirovelDocument("D1", "INVOICES/", "Invoice", "2021-03-01 10:00:00");
            AddMirovelDocument("D2", "INVOICES/", "Receipt", "2021-03-02 10:00:00");
            CreateImport(new[] { root + "/INVOICES/" }, ("title", null));
            Extract();
            // After the first run, D1's update date moves forward, with milliseconds, and D1 gains
            // a version.
            Document("UPDATE doc_documents SET doc_updatedate = '2021-05-01 10:00:00.250' WHERE doc_docid = @p0", "D1" + root);
            AddMirovelDocument("V1", "INVOICES/", "Invoice", "2021-03-01 10:00:00", "2021-04-01 10:00:00", parent: "D1", version: "1");

            // A full rescan: the root path no longer resumes from its saved date.
            config.RootPaths.Single().ImportFromDate = null;
            var secondRun = Extract(laterRun: true);

            // Both documents were still waiting for import; only the modified one is extracted again.
            Assert.Equal((1, 2, 1), (secondRun.NbDocsTotal, secondRun.NbDocstoImportTotal, secondRun.NbDocsExtracted));
            // The parent's new copy is numbered after the copies already staged under it.
            var staged = new[] { "D1|Invoice|.pdf|-|-|-", "D1|CD1|.pdf|D1|1|-", "D2|Receipt|.pdf|-|-|-", "D2|CD2|.pdf|D2|1|-", "V1|Invoice|.pdf|D1|2|-", "V1|CV1|.pdf|D1|3|-", "D1|CD1|.pdf|D1|4|-" };
            // Rows from the first run stay as they were. D1's new version and copies are appended
            // as 2, 3 and 4 after its first child, and no second parent row is staged.
            Assert.Equal(staged, Staged());

            // A third full rescan reads the updated document again, with its milliseconds, and skips it.
            config.RootPaths.Single().ImportFromDate = null;
            Assert.Equal(0, Extract(laterRun: true).NbDocsExtracted);
            Assert.Equal(staged, Staged());
            // Parent rows only, in insertion order: D1's date carries the source's .250, while
            // D2's has none.
            Assert.Equal(new[] { "2021-05-01 10:00:00.250", "2021-03-02 10:00:00.000" },
                Rows("SELECT CAST(modification_date AS CHAR) FROM document WHERE import_id = @p0 AND parent_id IS NULL ORDER BY id", dashboard.ImportID).Select(r => r[0]));

            // An update that fails (settings mistyped) leaves the staged row in error, without a second row.
            Rows("UPDATE metadata SET settings = '{' WHERE import_id = @p0", dashboard.ImportID);
            // Only D2 changes, so only D2 is re-extracted, and its parent row alone switches to
            // status 1.
            Document("UPDATE doc_documents SET doc_updatedate = '2021-06-01' WHERE doc_docid = @p0", "D2" + root);
            config.RootPaths.Single().ImportFromDate = null;
            Extract(laterRun: true);
            Assert.Equal(staged.Select(d => d.Replace("D2|Receipt|.pdf|-|-|-", "D2|Receipt|.pdf|-|-|1")), Staged());
        }

        [Fact]
        public void ACancelDuringARootPathEndsTheRunAndLeavesItsDocumentsWaiting()
        {
            AddMirovelDocument("D1", "INVOICES/", "Invoice", "2021-03-01 10:00:00");
            AddMirovelDocument("D2", "INVOICES/", "Receipt", "2021-03-02 10:00:00");
            AddVariable("D1", "title", "Invoice March");
            CreateImport(new[] { root + "/INVOICES/" }, ("title", null));
            // The first document's metadata reads the replace values from a pipe, which the test opens to cancel.
            Directory.CreateDirectory("Mapping");
            System.Diagnostics.Process.Start("mkfifo", "Mapping/ReplaceValues.csv").WaitForExit();
            // Extract runs on its own task, since reading the pipe waits for a writer to open it.
            var run = Task.Run(() => Extract());
            // Opening the pipe for writing lets the waiting read go on, and the token is cancelled
            // while the writer is still open, so end of file comes only after cancellation. The
            // 20-second limit keeps a hang from stalling the run.
            Assert.True(Task.Run(() => { using (new StreamWriter("Mapping/ReplaceValues.csv")) { dashboard.TokenSource.Cancel(); } }).Wait(20000));

            // The cancellation surfaces from the extraction task as an OperationCanceledException.
            Assert.Throws<OperationCanceledException>(() => run.GetAwaiter().GetResult());
            // D1 and its copy were staged before the cancel and keep status 0; D2 is never staged.
            Assert.Equal(new[] { "D1|Invoice|.pdf|-|-|0", "D1|CD1|.pdf|D1|1|0" }, Staged());
        }

        [Fact]
        public void ExtractsOnlyTheDocumentsOfTheDateRange()
        {
            // A document's update date is used where it has one, otherwise its creation date: J
            // (January, no update) and M (March) fall outside, and F (updated in February) falls
            // inside.
            config.ImportFromDate = "2021-02-01";
            config.ImportToDate = "2021-02-28";
            AddMirovelDocument("J", "INVOICES/", "January", "2021-01-15 10:00:00");
            AddMirovelDocument("F", "INVOICES/", "February", "2021-01-15 10:00:00", "2021-02-15 10:00:00");
            AddMirovelDocument("M", "INVOICES/", "March", "2021-03-15 10:00:00");
            CreateImport(new[] { root + "/INVOICES/" });

            Extract();

            // Only F, created in January but updated in February, is staged.
            Assert.Equal(new[] { "F|February|.pdf|-|-|-", "F|CF|.pdf|F|1|-" }, Staged());
            Assert.Equal(1, dashboard.NbDocsTotal);

            // A new range that ends before the root's saved date replaces that date.
            config.ImportFromDate = "2021-01-01";
            config.ImportToDate = "2021-01-31";
            Extract(laterRun: true);
            // J's rows are added after F's, and F is not staged again.
            Assert.Equal(new[] { "F|February|.pdf|-|-|-", "F|CF|.pdf|F|1|-", "J|January|.pdf|-|-|-", "J|CJ|.pdf|J|1|-" }, Staged());
        }
    }
}
