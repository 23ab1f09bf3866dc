/*
 * Tests the extraction that moves files from configured folders into a queue folder and stages
 * each one as a document. The extracter keeps working after ExtractDocuments returns, so tests
 * poll the dashboard with WaitFor and stop the run through its token; Dispose cancels any run
 * still going. A memory appender on the log repository of DataFiling's assembly captures log
 * events for Logged, and Encrypt produces passwords in the openssl format that remote folder
 * settings are given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DICommon;
using DIExtraction.GedFolderToQueue;
using Xunit;

namespace DIExtraction.Tests
{
    public class QueueTests : Staging
    {
        private readonly DashboardViewModel dashboard = new DashboardViewModel { ImportID = NewImportID() };
        /// <summary>
        /// Collects log events in memory so that Logged can read them back.
        /// </summary>
        private readonly log4net.Appender.MemoryAppender log = new log4net.Appender.MemoryAppender();

        public QueueTests()
        {
            // A first message goes through the program's LogManager before the appender is added.
            // The appender then receives every later event of the repository of DataFiling's
            // assembly.
            LogManager.Debug("log4net configured", GetType());
            ((log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository(typeof(DataFiling).Assembly)).Root.AddAppender(log);
        }

        public override void Dispose()
        {
            // The extraction runs in the background until it is cancelled, so cancelling here
            // stops it before the appender is removed and the working folder is left.
            dashboard.TokenSource.Cancel();
            ((log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository(typeof(DataFiling).Assembly)).Root.RemoveAppender(log);
            base.Dispose();
        }

        private ConfigurationFolder Folder(string folder, string login)
        {
            // SharedFolder paths are absolute, under this test's working folder.
            return new ConfigurationFolder { Login = login, SharedFolder = new SharedFolderQueue { Value = Path.Combine(WorkFolder, folder) } };
        }

        private void Start(FolderToQueueConfig config, object storedConfig = null)
        {
            // storedConfig lets a test store a configuration different from the one the extracter
            // is started with. The import always gets an Owner metadata without type or settings.
            CreateImport(dashboard.ImportID, storedConfig ?? config, ("Owner", null, null));
            new FolderToQueueDataExtracter().ExtractDocuments(config, dashboard);
        }

        private List<string> Logged(string start)
        {
            // Matches the rendered text by prefix, across all levels.
            return log.GetEvents().Select(e => e.RenderedMessage).Where(m => m.StartsWith(start)).ToList();
        }

        /// <summary>What `openssl enc -aes-256-cbc -pbkdf2 -a -A -pass pass:KEY` gives.</summary>
        private static string Encrypt(string text, string key)
        {
            // A fresh 8-byte salt, so two calls with the same text give different output.
            byte[] salt = RandomNumberGenerator.GetBytes(8);
            // PBKDF2 with SHA-256 and 10,000 iterations yields 48 bytes: the first 32 are the
            // AES-256 key and the last 16 the CBC IV.
            byte[] keyAndIv = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(key), salt, 10000, HashAlgorithmName.SHA256, 48);
            using (Aes aes = Aes.Create())
            {
                aes.Key = keyAndIv.Take(32).ToArray();
                byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), keyAndIv.Skip(32).ToArray());
                // openssl's salted layout: the ASCII marker Salted__, the 8-byte salt, then the
                // cipher text, in Base64 on a single line as -A asks.
                return Convert.ToBase64String(Encoding.ASCII.GetBytes("Salted__").Concat(salt).Concat(cipher).ToArray());
            }
        }

        [Fact]
        public void MovesEachFileToTheQueueAndStagesItWithTheLogin()
        {
            WriteFile("in/a.pdf", "A");
            WriteFile("in/b.docx", "B");
            // A file in a subfolder, which the run leaves alone.
            WriteFile("in/sub/c.pdf", "C");

            Start(new FolderToQueueConfig { Configurations = { Folder("in", "jdoe") } });

            // Two files, not three: only the folder's own files are extracted.
            WaitFor(() => dashboard.NbDocsExtracted == 2);
            // The staged path is the folder with a backslash appended.
            string folder = Path.Combine(WorkFolder, "in") + "\\";
            Assert.Equal(new[] { "a|.pdf|" + folder + "|SOURCE|0", "b|.docx|" + folder + "|SOURCE|0" }, Documents(dashboard.ImportID).OrderBy(d => d));
            Assert.Equal(new[] { "a:Owner=jdoe", "b:Owner=jdoe" }, MetadataValues(dashboard.ImportID).OrderBy(v => v));
            List<string> queued = Rows("SELECT CONCAT(id_source, '_', name, extension) FROM document WHERE import_id = @p0", dashboard.ImportID).Select(r => r[0]).ToList();
            // Each moved file is named id_source, underscore, name and extension, in
            // ImportToQueue/ToProcess under the working folder.
            Assert.Equal(queued.OrderBy(f => f), Directory.GetFiles(Path.Combine(WorkFolder, "ImportToQueue/ToProcess")).Select(Path.GetFileName).OrderBy(f => f));
            // Only the subfolder's file remains in the source folder.
            Assert.Equal(new[] { "c.pdf" }, Directory.GetFileSystemEntries(Path.Combine(WorkFolder, "in"), "*", SearchOption.AllDirectories).Select(Path.GetFileName).Where(f => f != "sub"));
            Assert.Equal((2, 2, true), (dashboard.NbDocsTotal, dashboard.NbDocstoImportTotal, dashboard.StartImport));

            // The run ends only when cancelled, and it then reports the Ended status and the
            // end-of-extraction message.
            dashboard.TokenSource.Cancel();
            WaitFor(() => dashboard.EndExtraction);
            Assert.Equal(DICommon.Resources.Resource.DataImporterUI_Status_Ended, dashboard.ExtractionState.Message);
            Assert.Equal(DICommon.Resources.Resource.DataImporterUI_Message_EndExtraction, dashboard.Messages.Last().Message);
        }

        [Fact]
        public void LeavesIgnoredFilesWhereTheyAreAndLogsThemOnce()
        {
            // A file whose name starts with ~$ is ignored.
            WriteFile("in/~$draft.docx", "lock");
            WriteFile("in/a.pdf", "A");

            Start(new FolderToQueueConfig { Configurations = { Folder("in", "jdoe") } });
            WaitFor(() => dashboard.NbDocsExtracted == 1);
            // A file added after the first pass is picked up by a later pass, which sees the
            // ignored file again without logging it a second time.
            WriteFile("in/b.pdf", "B");
            WaitFor(() => dashboard.NbDocsExtracted == 2);

            Assert.True(File.Exists(Path.Combine(WorkFolder, "in/~$draft.docx")));
            Assert.Single(Logged("File ignored"));
            Assert.Equal(2, Documents(dashboard.ImportID).Count);
        }

        [Fact]
        public void StagesNothingWhenTheStoredConfigurationIsAnotherKind()
        {
            WriteFile("in/a.pdf", "A");

            // The stored configuration is a GenericConfig, while the extracter gets a
            // FolderToQueueConfig.
            Start(new FolderToQueueConfig { Configurations = { Folder("in", "jdoe") } }, new GenericConfig());

            // A red message reports the mismatch, and no document is staged.
            WaitFor(() => dashboard.Messages.Any(m => m.Color == "Red"));
            Assert.Equal(DICommon.Resources.Resource.DataImporter_InvalidFolderToQueueConfiguration, dashboard.Messages.Single(m => m.Color == "Red").Message);
            Assert.Empty(Documents(dashboard.ImportID));
        }

        [Fact]
        public void RecordsTheErrorOfAFileWhoseImportHasNoFilingCategoryAndGoesOn()
        {
            WriteFile("in/a.pdf", "A");
            var config = new FolderToQueueConfig { Configurations = { Folder("in", "jdoe") } };
            // Only the configuration is stored: no filing category and no metadata.
            DataImporterDAO.DbAccess.InsertConfiguration(dashboard.ImportID, config);
            new FolderToQueueDataExtracter().ExtractDocuments(config, dashboard);

            WaitFor(() => dashboard.NbDocsErrorExtraction == 1);
            // The file is still staged, with no category and status 1.
            Assert.Equal(new[] { "a|.pdf|" + Path.Combine(WorkFolder, "in") + "\\|-|1" }, Documents(dashboard.ImportID));
            Assert.StartsWith("a:" + DICommon.Resources.Resource.DataImporter_ErrorWhileExtraction, Errors(dashboard.ImportID).Single());
            // The error does not end the extraction.
            Assert.False(dashboard.EndExtraction);
        }

        [Fact]
        public void StagesTheFilesOfRemoteFoldersItCanReachAndLogsTheOthers()
        {
            WriteFile("share/a.pdf", "A");
            ConfigurationFolder unreachable = Folder("missing", "jdoe");
            ConfigurationFolder remote = Folder("share", "asmith");
            foreach (ConfigurationFolder folder in new[] { unreachable, remote })
            {
                // Both folders go through remote access with a password encrypted in openssl's
                // format.
                folder.SharedFolder.UseRemoteFolder = true;
                folder.SharedFolder.RemoteFolderSettings = new RemoteFolderSettings { Login = "importer", Domain = "CORP", Password = Encrypt("s3cret", "ENCRYPTION_KEY_PLACEHOLDER") };
            }

            Start(new FolderToQueueConfig { Configurations = { unreachable, remote } });

            // Only the reachable share yields a document, staged with that folder's login as
            // Owner.
            WaitFor(() => dashboard.NbDocsExtracted == 1);
            Assert.Equal(new[] { "a:Owner=asmith" }, MetadataValues(dashboard.ImportID));
            // The missing folder's access error is logged once with its path; the filter is the
            // same message formatted with an empty path.
            Assert.Equal(new[] { string.Format(DICommon.Resources.Resource.DataImporter_RemoteFolderAccessError, unreachable.SharedFolder.Value) },
                Logged(string.Format(DICommon.Resources.Resource.DataImporter_RemoteFolderAccessError, "")));
        }
    }
}
