/*
 * Watches the folders named in a folder-to-queue configuration and turns each file found there
 * into a document record for the current import. ExtractDocuments starts Watcher on a background
 * task. Watcher repeats a pass every five seconds in which ProcessFolderConfigurations lists each
 * folder, drops files matching the ignore patterns and hands the rest to ExtractFilesMetadatas.
 * That method moves each valid file into the to-process folder under a GUID prefix, then calls
 * ExtractDocument to insert the document and its metadata in a transaction, or to record an error
 * document. The MySQL connection, the metadata cache and the list of remote-folder connections are
 * shared fields: the list is emptied after every pass, and counters and messages go to the
 * dashboard view model.
 */
using DICommon;
using DICommon.Helper;
using DICommon.Resources;
using DataImporterDAO;
using DataImporterDAO.Utility;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DIExtraction.GedFolderToQueue
{
    public class FolderToQueueDataExtracter
    {
        /// <summary>
        /// Set by ExtractDocuments from a Clone() of the caller's configuration and read by every
        /// pass of Watcher.
        /// </summary>
        private FolderToQueueConfig currentFolderToQueueConfig;
        private DashboardViewModel currentDashboardViewModel;
        /// <summary>
        /// Cached connection behind MysqlConnection; ExtractDocument closes it after each file, so
        /// the getter builds a new one on the next access.
        /// </summary>
        private MySqlConnection mysqlConnection;

        /// <summary>
        /// Metadata definitions of the import, loaded once on first access of Metadatas and reused
        /// for every later file.
        /// </summary>
        private List<Metadata> metadatas;

        // The credentialed connections of the remote folders, kept while a pass moves their files.
        private readonly List<UNCAccessWithCredentials> remoteConnections = new List<UNCAccessWithCredentials>();

        public MySqlConnection MysqlConnection
        {
            get
            {
                // Fails before any connection work when no database configuration is loaded.
                if (DIConfig.DIConfigInstance.DbConfig == null)
                {
                    throw new Exception("Database config is null");
                }

                // A connection that exists but is not Open, such as one closed in
                // ExtractDocument's finally, is replaced by a newly built and opened one rather
                // than reopened.
                if (mysqlConnection == null || mysqlConnection.State != System.Data.ConnectionState.Open)
                {
                    LogManager.Debug("Open MySQL connection", typeof(FolderToQueueDataExtracter));
                    mysqlConnection = DbAccess.MySqlConnection(DIConfig.DIConfigInstance.DbConfig, true);
                    DbAccess.OpenConnection(mysqlConnection);
                    LogManager.Debug("MySQL connection opened", typeof(FolderToQueueDataExtracter));
                }

                return mysqlConnection;
            }
        }

        public List<Metadata> Metadatas
        {
            get
            {
                // Needs currentDashboardViewModel to be set, since the query uses its ImportID; if
                // the query returns null, the next access queries again.
                if (metadatas == null)
                {
                    metadatas = DbAccess.GetAllMetadatas(currentDashboardViewModel.ImportID, MysqlConnection);
                }
                return metadatas;
            }
        }

        /// <summary>
        /// Add Document Extraction Error
        /// </summary>
        /// <param name="file"></param>
        /// <param name="idFilingCategory"></param>
        /// <param name="errorMessage"></param>
        private void AddDocumentExtractionError(string file, string idFilingCategory, string errorMessage)
        {
            // Any failure here is only logged, so an error while recording an error never reaches
            // the caller.
            try
            {
                // Gets its own new GUID as source id; for "C:\in\a.pdf" the row holds Name "a",
                // Extension ".pdf" and Path "C:\in\", and an empty path gives Path "\" and the
                // current time as creation date.
                Document document = new Document()
                {
                    IdSource = Guid.NewGuid().ToString(),
                    Name = Path.GetFileNameWithoutExtension(file),
                    Extension = Path.GetExtension(file),
                    Path = (String.IsNullOrEmpty(file) ? String.Empty : Path.GetDirectoryName(file)) + "\\",
                    IdFilingCategory = idFilingCategory,
                    CreationDate = (string.IsNullOrEmpty(file) ? DateTime.Now : File.GetCreationTime(file)).ToString("yyyy-MM-dd HH:mm:ss")
                };
                document.Id = DbAccess.InsertDocument(document, currentDashboardViewModel.ImportID, MysqlConnection);
                // The error message is attached to the id returned by the insert just above.
                DICommon.Helper.Utility.AddDocumentError(document.Id, errorMessage, currentDashboardViewModel.ImportID, MysqlConnection);
            }
            catch (Exception e)
            {
                LogManager.Error("Error when adding extraction error ", typeof(FolderToQueueDataExtracter), e);
            }
        }

        /// <summary>
        /// Extract documents from directory
        /// </summary>
        public void ExtractDocuments(FolderToQueueConfig folderToQueueConfig, DashboardViewModel dashboardViewModel)
        {
            try
            {
                // Tags log entries from this thread with its id; a failure to set the property is
                // ignored.
                log4net.ThreadContext.Properties["threadid"] = Thread.CurrentThread.ManagedThreadId;
            }
            catch (Exception)
            {
            }

            try
            {
                LogManager.Info("Start folder to queue documents extraction ", typeof(FolderToQueueDataExtracter));

                // Each call replaces the per-run state held in these fields.
                currentFolderToQueueConfig = folderToQueueConfig.Clone() as FolderToQueueConfig;
                currentDashboardViewModel = dashboardViewModel;
                // The task is not awaited, so this method returns at once and the catch below only
                // sees failures raised before or while starting it; the token is passed to
                // StartNew only.
                Task.Factory.StartNew(() => Watcher(), dashboardViewModel.TokenSource.Token);
            }
            catch (Exception ex)
            {
                // A setup failure marks the extraction ended on the view model before the
                // exception is rethrown to the caller.
                currentDashboardViewModel.AddDIMessage(new DIMessage(DIEnum.ReportAction.Line, ex.Message, "Red"));
                dashboardViewModel.EndExtraction = true;
                dashboardViewModel.ExtractionState = new DIMessage(DIEnum.ReportAction.Label, Resource.DataImporterUI_Status_Ended);
                dashboardViewModel.StopTreatement();
                throw;
            }
        }

        /// <summary>
        /// filePath is the file's original location (it has already been moved), idSourceDocument
        /// is the GUID also used as the moved file's name prefix, and creationDate is already
        /// formatted.
        /// </summary>
        private void ExtractDocument(string filePath, string login, string idSourceDocument, string creationDate)
        {
            LogManager.Debug("Start ExtractDocument " + filePath, typeof(FolderToQueueDataExtracter));
            // The getter opens a connection if needed, so the transaction always starts on an open
            // connection.
            MySqlTransaction myTransaction = MysqlConnection.BeginTransaction();

            // Stays 0 until the document row is inserted; the catch uses it to choose between
            // commit and rollback.
            var idDocument = 0;

            try
            {
                currentDashboardViewModel.AddDIMessage(new DIMessage(DIEnum.ReportAction.Line, string.Format(Resource.DataImporterUI_StartExtractionDocument, filePath), "Black"));
                LogManager.Info(string.Format("Load file {0}", filePath), typeof(FolderToQueueDataExtracter));

                // The stored configuration of the import is read again for every file; if it is
                // not a folder-to-queue configuration, the method returns early and the finally
                // still closes the connection.
                if (!(DbAccess.GetConfigurationByImportID(currentDashboardViewModel.ImportID).SerializedConfig is FolderToQueueConfig))
                {
                    LogManager.Error("Configuration is null ", typeof(FolderToQueueDataExtracter));
                    currentDashboardViewModel.AddDIMessage(new DIMessage(DIEnum.ReportAction.Line, Resource.DataImporter_InvalidFolderToQueueConfiguration, "Red"));
                    return;
                }

                // Read through Utility.MySqlConnectionInstance rather than the transaction's
                // connection, and tried once more when null; if it is still null, reading .Id
                // throws and the catch runs with idDocument still 0.
                FilingCategory sourceFilingCategory = DbAccess.GetsourceFilingCategory(currentDashboardViewModel.ImportID, DICommon.Helper.Utility.MySqlConnectionInstance);
                LogManager.Info(string.Format("First try GetsourceFilingCategory - FCId = {0}", sourceFilingCategory?.Id), this.GetType());
                if (sourceFilingCategory == null)
                {
                    sourceFilingCategory = DbAccess.GetsourceFilingCategory(currentDashboardViewModel.ImportID, DICommon.Helper.Utility.MySqlConnectionInstance);
                    LogManager.Info(string.Format("Second try GetsourceFilingCategory - FCId = {0}", sourceFilingCategory?.Id), this.GetType());
                }
                var idFilingCategory = sourceFilingCategory.Id.ToString();
                // Takes the Id of the first metadata definition whose FilingCategoryId matches the
                // category, or the default value of that Id type when none matches.
                var idMetadataDefinition = Metadatas.Where(x => x.FilingCategoryId == Convert.ToInt32(idFilingCategory)).ToList().Select(x => x.Id).FirstOrDefault();

                Document document = new Document()
                {
                    IdSource = idSourceDocument,
                    Name = Path.GetFileNameWithoutExtension(filePath),
                    Extension = Path.GetExtension(filePath),
                    Path = (String.IsNullOrEmpty(filePath) ? string.Empty : Path.GetDirectoryName(filePath)) + "\\",
                    IdFilingCategory = idFilingCategory,
                    CreationDate = creationDate
                };
                document.Id = DbAccess.InsertDocument(document, currentDashboardViewModel.ImportID, MysqlConnection);
                // Recorded before the metadata insert, so a failure there leads to the commit
                // branch with the error attached to this row.
                idDocument = document.Id;
                DbAccess.InsertDocumentMetadatas(document, idMetadataDefinition, login, MysqlConnection);

                LogManager.Info(string.Format("Document {0} successufully extracted ", filePath), typeof(FolderToQueueDataExtracter));
                currentDashboardViewModel.NbDocsExtracted++;
                             

                // validate transaction
                myTransaction.Commit();

                // Only the first successfully extracted document sets StartImport; later ones
                // leave it as it is.
                if (!currentDashboardViewModel.StartImport)
                {
                    LogManager.Debug("Start import document to portal", typeof(FolderToQueueDataExtracter));
                    currentDashboardViewModel.StartImport = true;
                }

            }
            catch (Exception e)
            {
                // A document row exists, so the error is written on it and the transaction is
                // committed, keeping the row and whatever ran before the failure.
                if (idDocument > 0)
                {
                    DICommon.Helper.Utility.AddDocumentError(idDocument, Resource.DataImporter_ErrorWhileExtraction + e.Message, currentDashboardViewModel.ImportID, MysqlConnection);
                    // validate transaction
                    myTransaction.Commit();
                }
                else
                {
                    //undo all changes
                    myTransaction.Rollback();
                    // The rollback discarded the row, so a fresh document row carrying the error
                    // is written outside the transaction, without a category when the import
                    // still has none.
                    var idSourceFilingCategory = DbAccess.GetsourceFilingCategory(currentDashboardViewModel.ImportID, DICommon.Helper.Utility.MySqlConnectionInstance)?.Id.ToString();
                    // The file path is the original one, so the creation date comes from
                    // File.GetCreationTime on that path.
                    AddDocumentExtractionError(filePath, idSourceFilingCategory, Resource.DataImporter_ErrorWhileExtraction + e.Message);
                }

                currentDashboardViewModel.AddDIMessage(new DIMessage(DIEnum.ReportAction.Line, string.Format(Resource.DataImporter_ErrorExtraction, filePath), "Red"));
                LogManager.Error(string.Format(string.Format("Error when extracting document {0}", filePath)), typeof(FolderToQueueDataExtracter), e);

                // Incremented once per failed file, whichever branch above ran.
                currentDashboardViewModel.NbDocsErrorExtraction++;
            }
            finally
            {
                // The connection is closed after each file, success or failure, so each file
                // starts on a fresh connection.
                DbAccess.CloseConnection(MysqlConnection);
            }
        }

        /// <summary>
        /// Check the access to remote folder where document are moved; the connection is kept
        /// until the end of the pass
        /// </summary>
        private void CheckSharedFolderAccess(SharedFolderQueue sharedFolderQueue)
        {
            // Exceptions are logged and rethrown, which ends the current pass and then Watcher.
            try
            {
                UNCAccessWithCredentials unc = new UNCAccessWithCredentials();
                // Added to the list before connecting, so it is disposed at the end of the pass
                // even when the connection fails or throws.
                remoteConnections.Add(unc);
                // The stored password is decrypted just before use; a false result is only logged,
                // and ProcessFolderConfigurations then skips the folder if it cannot be read.
                if (unc.NetUseWithCredentials(sharedFolderQueue.Value, sharedFolderQueue.RemoteFolderSettings.Login, sharedFolderQueue.RemoteFolderSettings.Domain, Encryption.Decrypt(sharedFolderQueue.RemoteFolderSettings.Password, "ENCRYPTION_KEY_PLACEHOLDER")))
                {
                    if (string.IsNullOrEmpty(sharedFolderQueue.Value) || !Directory.Exists(sharedFolderQueue.Value))
                    {
                        LogManager.Error($"{sharedFolderQueue.Value} is empty or not accessible.", typeof(FolderToQueueDataExtracter));
                    }
                }
                else
                {
                    LogManager.Error(string.Format(Resource.DataImporter_RemoteFolderAccessError, sharedFolderQueue.Value), typeof(FolderToQueueDataExtracter));
                }
            }
            catch (Exception e)
            {
                LogManager.Error($"Error while CheckSharedFolderAccess for configuration : {sharedFolderQueue?.Value} ", GetType(), e);
                throw;
            }
        }

        /// <summary>
        /// Only files passing IsFileValid are counted and handled; for GUID g and
        /// "C:\in\report.pdf" the file moves to "g_report.pdf" in the to-process folder, and a
        /// failed move throws, aborting this pass and the watcher.
        /// </summary>
        private void ExtractFilesMetadatas(List<string> filesToExtract, string login)
        {
            try
            {
                foreach (var file in filesToExtract)
                {
                    if (DICommon.Helper.Utility.IsFileValid(file))
                    {
                        string idSourceDocument = Guid.NewGuid().ToString();
                        var creationDate = (string.IsNullOrEmpty(file) ? DateTime.Now : File.GetCreationTime(file)).ToString("yyyy-MM-dd HH:mm:ss");
                        currentDashboardViewModel.NbDocsTotal++;
                        currentDashboardViewModel.NbDocstoImportTotal++;

                        LogManager.Debug(string.Format("Move file {0} to TempImportToQueue folder", file), typeof(FolderToQueueDataExtracter));
                        var fileWithIdDocument = Path.Combine(DIConst.ImportToQueueToProcessFolder, string.Format("{0}{1}{2}", idSourceDocument, "_", Path.GetFileName(file)));
                        if (DICommon.Helper.Utility.MoveFile(file, fileWithIdDocument))
                        {
                            // The row is written only after the move succeeds, so a file is never
                            // extracted twice from the watched folder.
                            ExtractDocument(file, login, idSourceDocument, creationDate);
                        }
                        else
                        {
                            throw new Exception(string.Format(Resource.DataImporter_CannotMoveFile, file));
                        }

                        // The same pair of view model calls made at the top of each Watcher pass
                        // is repeated after every valid file; an exception from either leaves the
                        // loop and propagates up to Watcher.
                        currentDashboardViewModel.SuspendTreatement();
                        currentDashboardViewModel.StopTreatement();
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.Error("Error in ExtractFilesMetadatas", GetType(), e);
                throw;
            }
        }

        /// <summary>
        /// ignoredFiles lives across passes of one Watcher run, so each ignored file is logged only
        /// the first time it is seen.
        /// </summary>
        private void ProcessFolderConfigurations(List<string> ignoredFiles)
        {
            try
            {
                foreach (ConfigurationFolder configurationFolder in currentFolderToQueueConfig.Configurations)
                {
                    if (configurationFolder.SharedFolder.UseRemoteFolder)
                    {
                        // Remote folders are connected before they are listed; the connection
                        // stays open until Watcher disposes it after the pass.
                        CheckSharedFolderAccess(configurationFolder.SharedFolder);
                    }

                    LogManager.Debug("Start getting files in shared folders", typeof(FolderToQueueDataExtracter));

                    var filePaths = new List<string>();
                    // A missing or empty folder path is logged and skipped, and the remaining
                    // configurations are still processed.
                    if (string.IsNullOrEmpty(configurationFolder.SharedFolder.Value) || !Directory.Exists(configurationFolder.SharedFolder.Value))
                    {
                        LogManager.Error($"{configurationFolder.SharedFolder.Value} is empty or not accessible.", typeof(FolderToQueueDataExtracter));
                    }
                    else
                    {
                        DirectoryInfo di = new DirectoryInfo(configurationFolder.SharedFolder.Value);
                        LogManager.Debug("Loop over " + configurationFolder.SharedFolder.Value, typeof(FolderToQueueDataExtracter));
                        // Only files directly in the folder are listed; subfolders are not
                        // searched.
                        var originalFilePaths = (di.GetFiles().Select(p => p.FullName).ToList());

                        var shouldIgnoredFiles = new List<string>();
                        if (originalFilePaths.Any())
                        {
                            // A file is ignored if its name matches any pattern; Distinct removes
                            // the repeats left when one file matches several patterns, and an
                            // invalid pattern throws from the Regex constructor and ends the pass.
                            foreach (var itemRegex in DIConfig.DIConfigInstance.IgnoreFileMatchRegex)
                            {
                                shouldIgnoredFiles.AddRange(originalFilePaths.Where(i => new Regex(itemRegex).IsMatch(Path.GetFileName(i))));
                            }
                            shouldIgnoredFiles = shouldIgnoredFiles.Distinct().ToList();
                        }

                        // Only files not already in ignoredFiles are logged and added.
                        foreach (var newlyIgnoredFile in shouldIgnoredFiles.Except(ignoredFiles))
                        {
                            LogManager.Info(string.Format("File ignored {0}", newlyIgnoredFile), typeof(FolderToQueueDataExtracter));
                            ignoredFiles.Add(newlyIgnoredFile);
                        }

                        filePaths = originalFilePaths.Except(shouldIgnoredFiles).ToList();

                        if (filePaths != null && filePaths.Count > 0)
                        {
                            LogManager.Info(string.Format("{0} file(s) to extract for import id {1}", filePaths?.Count, currentDashboardViewModel.ImportID), typeof(FolderToQueueDataExtracter));
                        }

                        // Called even with an empty list, in which case nothing is moved or
                        // counted.
                        ExtractFilesMetadatas(filePaths, configurationFolder.Login);
                    }

                    LogManager.Debug("End getting files in shared folders", typeof(FolderToQueueDataExtracter));
                }
            }
            catch (Exception e)
            {
                LogManager.Error("Error in ProcessFolderConfigurations", GetType(), e);
                throw;
            }
        }

        /// <summary>
        /// The list of ignored files is local to one run and starts empty each time the watcher
        /// starts.
        /// </summary>
        private void Watcher()
        {
            var ignoredFiles = new List<string>();
            try
            {
                // The loop has no exit condition and ends only through an exception.
                do
                {
                    currentDashboardViewModel.SuspendTreatement();
                    currentDashboardViewModel.StopTreatement();
                    LogManager.Debug("Watch for folder queue files", typeof(FolderToQueueDataExtracter));

                    ProcessFolderConfigurations(ignoredFiles);
                    // Remote connections are released after every pass and before the five-second
                    // sleep, so the next pass reconnects.
                    remoteConnections.ForEach(unc => unc.Dispose());
                    remoteConnections.Clear();

                    Thread.Sleep(5000);
                } while (true);
            }
            catch (Exception e)
            {
                ignoredFiles.Clear();
                // An exact type check: a subclass such as TaskCanceledException takes the error
                // branch instead.
                if (e.GetType() == typeof(OperationCanceledException))
                {
                    // BtnStop was pressed stop extraction
                    currentDashboardViewModel.EndExtraction = true;
                    currentDashboardViewModel.ExtractionState = new DIMessage(DIEnum.ReportAction.Label, Resource.DataImporterUI_Status_Ended);
                    currentDashboardViewModel.AddDIMessage(new DIMessage(DIEnum.ReportAction.Line, e.Message, "Red"));
                    currentDashboardViewModel.AddDIMessage(new DIMessage(DIEnum.ReportAction.Line, Resource.DataImporterUI_Message_EndExtraction));
                }
                else
                {
                    LogManager.Error("An error encountred on Watcher for folder to queue data extracter", typeof(FolderToQueueDataExtracter), e);
                    currentDashboardViewModel.AddDIMessage(new DIMessage(DIEnum.ReportAction.Line, e.Message, "Red"));
                    currentDashboardViewModel.EndExtraction = true;
                    currentDashboardViewModel.ExtractionState = new DIMessage(DIEnum.ReportAction.Label, Resource.DataImporterUI_Status_Ended);
                    currentDashboardViewModel.StopTreatement();
                }
                // The task started by ExtractDocuments is not awaited, so the rethrown exception
                // stays on that task.
                throw;
            }
            finally
            {
                // Also disposes connections left in the list by a pass that ended with an
                // exception.
                remoteConnections.ForEach(unc => unc.Dispose());
            }
        }
    }
}
