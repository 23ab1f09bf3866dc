/*
 * Copies documents from a Mirovel source database on SQL Server into a Data Importer staging
 * database on MySQL. ExtractDocuments is the entry point. It stores the configurations, sets up
 * the dashboard counters, then pages through the source documents of each root path and hands each
 * page to AddDocumentsToDataImporter. That method decides per document whether to skip it, update
 * the staged row or insert a new one, and passes the document to AddDocument. AddDocument does the
 * writes for one document inside a MySQL transaction, in this order: filing category, row,
 * comments, versions, metadata, copy. Both connections and the filing-category and metadata caches
 * are shared instance state; ExtractDocuments clears the caches and closes the connections when it
 * finishes.
 */
using DataImporterDAO;
using DICommon;
using DICommon.Helper;
using DICommon.Resources;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace DIExtraction
{
    /// <summary>
    /// Holds per-run state: the import ID, lazily opened connections and lazily loaded lookup
    /// lists. These are kept in fields, so one instance should run only one extraction at a time.
    /// </summary>
    public class MirovelDataExtracter
    {
        /// <summary>
        /// Format used when writing dates back, both to the saved root-path configuration and to a
        /// document's stored modification date.
        /// </summary>
        private const string MillisecondDateFormat = "yyyy-MM-dd HH:mm:ss.fff";
        /// <summary>
        /// Backing field of SqlConnection, the Mirovel source connection. Only the property opens
        /// it; the end of ExtractDocuments closes it directly.
        /// </summary>
        private SqlConnection sqlConnection;
        private MySqlConnection mysqlConnection;
        /// <summary>
        /// Set at the start of ExtractDocuments. The FilingCategories and Metadatas getters read
        /// it, so they must not be used before a run has started.
        /// </summary>
        private int importID;
        /// <summary>
        /// Cached on first use and reset to null at the end of each run, so the next run reloads it
        /// for its own import ID.
        /// </summary>
        private List<FilingCategory> filingCategories;
        private List<Metadata> metadatas;
        /// <summary>
        /// Loaded once per instance and never reset, unlike the two lists above.
        /// </summary>
        private List<Tuple<string, string>> replaceValues;

        /// <summary>
        /// Gets or sets DiDbConfig
        /// </summary>
        public DbConfig DiDbConfig { get; set; }

        /// <summary>
        /// Gets or sets the mirovelConfig
        /// </summary>
        public MirovelConfig MirovelConf { get; set; }

        /// <summary>
        /// Gets or sets SqlConnection
        /// </summary>
        public SqlConnection SqlConnection
        {
            // The connection is opened lazily and reopened whenever it is not Open. Callers go
            // through this property rather than the field, except the close at the end of a run.
            get
            {
                // The configuration is checked first because opening the connection needs
                // MirovelConf.DbConfig.
                if (MirovelConf == null)
                {
                    throw new Exception("Mirovel config is null");
                }

                // A connection that exists but is not Open (closed or broken) is replaced by a new
                // one, not reopened.
                if (sqlConnection == null || sqlConnection.State != ConnectionState.Open)
                {
                    LogManager.Debug("Open SQL Server connection", typeof(MirovelDataExtracter));
                    this.sqlConnection = DbAccess.SqlConnection(MirovelConf.DbConfig);
                    DbAccess.OpenConnection(sqlConnection);
                    LogManager.Debug("SQL Server connection opened", typeof(MirovelDataExtracter));
                }

                return sqlConnection;
            }
        }

        /// <summary>
        /// Gets or sets MysqlConnection
        /// </summary>
        public MySqlConnection MysqlConnection
        {
            get
            {
                // The MySQL connection is built from DiDbConfig, which ExtractDocuments sets
                // before its first database call.
                if (DiDbConfig == null)
                {
                    throw new Exception("Database config is null");
                }

                // A transaction begun in AddDocument belongs to the connection returned here, so a
                // reconnect in the middle of a document would give later calls a different
                // connection from the transaction's.
                if (mysqlConnection == null || mysqlConnection.State != ConnectionState.Open)
                {
                    LogManager.Debug("Open MySQL connection", typeof(MirovelDataExtracter));
                    this.mysqlConnection = DbAccess.MySqlConnection(DiDbConfig, true);
                    DbAccess.OpenConnection(mysqlConnection);
                    LogManager.Debug("MySQL connection opened", typeof(MirovelDataExtracter));
                }

                return mysqlConnection;
            }
        }

        /// <summary>
        /// Gets or sets the filingCategories 
        /// ordered by descending path number of caracters.
        /// </summary>
        public List<FilingCategory> FilingCategories
        {
            get
            {
                if (this.filingCategories == null)
                {
                    // Sorting longest IdDMS first makes the first prefix hit in
                    // ExtractDocumentFilingCategory the most specific category. For example, with
                    // ROOT\A\B and ROOT\A, a document under ROOT\A\B\C is matched to ROOT\A\B.
                    this.filingCategories =
                        DbAccess.GetFilingCategories(this.importID, this.MysqlConnection)
                        .OrderByDescending(f => f.IdDMS.Length)
                        .ToList();
                }

                return this.filingCategories;
            }
        }

        /// <summary>
        /// Gets or sets the metadatas
        /// </summary>
        public List<Metadata> Metadatas
        {
            get
            {
                if (this.metadatas == null)
                {
                    // Loads every metadata definition for the import. AddDocument then filters
                    // them by the document's filing category.
                    this.metadatas = DbAccess.GetAllMetadatas(this.importID, this.MysqlConnection);
                }

                return this.metadatas;
            }
        }

        /// <summary>
        /// Gets or sets the replaceValues
        /// </summary>
        public List<Tuple<string, string>> ReplaceValues
        {
            get
            {
                if (this.replaceValues == null)
                {
                    // Pairs of (value found, value to store), used by InsertDocumentMetadatas for
                    // exact, case-sensitive replacement of metadata values.
                    this.replaceValues = Utility.LoadReplaceValues();
                }

                return this.replaceValues;
            }
        }

        /// <summary>
        /// Gets or sets the startWithDocPath
        /// </summary>
        public List<string> StartWithDocPath { get; set; }

        /// <summary>
        /// Extract documents from Mirovel
        /// </summary>
        /// <param name="diDbConfig">Data importer database configuration</param>
        /// <param name="mirovelConfig">Mirovel configuration</param>
        public void ExtractDocuments(DbConfig diDbConfig, MirovelConfig mirovelConfig, DashboardViewModel dashboardViewModel)
        {
            // Tags log entries from this thread with its managed thread ID. A failure here is
            // ignored, so logging setup can never stop an extraction.
            try
            {
                log4net.ThreadContext.Properties["threadid"] = Thread.CurrentThread.ManagedThreadId;
            }
            catch (Exception)
            {
            }

            try
            {
                LogManager.Info(
                    $"Start extraction from Mirovel (ImportFromDate = {mirovelConfig.ImportFromDate})",
                    typeof(MirovelDataExtracter));

                // These three assignments must come before any database access: the connection
                // getters and the cached lists depend on them.
                this.DiDbConfig = diDbConfig;
                this.MirovelConf = mirovelConfig;
                this.importID = dashboardViewModel.ImportID;
                // The dashboard's Suspend and Stop checkpoints are called before each run, each
                // root path, each page and each document. Cancellation exceptions raised during
                // the loop are rethrown and end the run.
                dashboardViewModel.SuspendTreatement();
                dashboardViewModel.StopTreatement();

                // On a normal run, documents staged earlier and still waiting (null) are first
                // moved to toImport, so the counters see them. After extraction, they go back to null.
                if (dashboardViewModel.RestartImport == false)
                {
                    DbAccess.UpdateStatusOfDocuments(null, (int)DIEnum.DocumentImportStatus.toImport, dashboardViewModel.ImportID, this.MysqlConnection);
                }

                // initialize and update counters
                PrepareCounters(mirovelConfig, diDbConfig, dashboardViewModel);

                // Root paths are processed one after another. A non-cancel failure in one is
                // logged and the loop moves on to the next root path.
                foreach (RootPath rootPath in mirovelConfig.RootPaths)
                {
                    try
                    {
                        LogManager.Debug($"Start extracting documents for root path: {rootPath}", typeof(MirovelDataExtracter));
                        int pageIndex = 1;
                        int dataCount = 0;

                        List<Document> documents = new List<Document>();

                        dashboardViewModel.SuspendTreatement();
                        dashboardViewModel.StopTreatement();
                        dashboardViewModel.AddDIMessage(new DIMessage(
                            DIEnum.ReportAction.Info, 
                            string.Format(Resource.DataImporterUI_Message_NbDocsToExtractByRootPath, rootPath.Path, rootPath.NbDocuments)));
                        // A root path with zero documents to extract only gets its count message;
                        // no source query is sent for it.
                        if (rootPath.NbDocuments > 0)
                        {
                            dashboardViewModel.AddDIMessage(new DIMessage(
                                DIEnum.ReportAction.Info, 
                                string.Format(Resource.DataImporterUI_Message_StartExtractForRootPath, rootPath.Path)));
                            // pageIndex is set back to 1 after every page, so each pass asks for
                            // the first page again. Progress comes from the root path's
                            // ImportFromDate, which AddDocumentsToDataImporter moves forward to
                            // each document's modification date. The next query receives that
                            // later date.
                            do
                            {
                                dashboardViewModel.SuspendTreatement();
                                dashboardViewModel.StopTreatement();
                                // The IdSource values of the previous page are taken before it is
                                // replaced. Documents sharing the boundary modification date can
                                // come back in the next query, and they are removed here so they
                                // are not staged twice.
                                List<string> lastIdSourceExtracted = documents.Select(x => x.IdSource).ToList();
                                documents = DbAccessMirovel.GetSourceDocuments(this.SqlConnection, rootPath.Path, pageIndex, rootPath.ImportFromDate, rootPath.ImportToDate, mirovelConfig);
                                if (documents.Any())
                                {
                                    // If a whole page repeats the previous one, documents becomes
                                    // empty. dataCount then does not grow, and the next pass
                                    // compares against an empty list.
                                    documents.RemoveAll((x) => lastIdSourceExtracted.Contains(x.IdSource));
                                    // Recomputed for every page, before any document of the page
                                    // reaches ExtractDocumentFilingCategory, which reads this
                                    // list.
                                    this.StartWithDocPath = this.GetStartWithDocPaths(mirovelConfig, rootPath.Path);

                                    this.AddDocumentsToDataImporter(documents, rootPath.Path, ref mirovelConfig, diDbConfig, dashboardViewModel);
                                    // Counts documents that were handed on, including skipped and
                                    // failed ones. The loop ends when this reaches the root path's
                                    // expected count, or when a page comes back empty.
                                    dataCount += documents.Count;
                                    pageIndex = 1;
                                }
                                else
                                {
                                    break;
                                }
                            }
                            while (dataCount < rootPath.NbDocuments);
                            dashboardViewModel.AddDIMessage(new DIMessage(
                                DIEnum.ReportAction.Info, 
                                string.Format(Resource.DataImporterUI_Message_EndExtractForRootPath, rootPath.Path)));
                        }
                        
                        LogManager.Debug($"End extracting documents for root path", typeof(MirovelDataExtracter));
                    }
                    catch (Exception ex)
                    {
                        // A cancel inside one root path is not logged. It is rethrown, so no
                        // later root path is extracted and the run ends at once.
                        if (ex.GetType() != typeof(OperationCanceledException))
                        {
                            LogManager.Error($"Error extracting documents for root path {rootPath}", typeof(MirovelDataExtracter), ex);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }

                // EndExtraction is set on success here and also in the failure catch, so the
                // dashboard always sees the extraction as ended.
                dashboardViewModel.EndExtraction = true;
                DbAccess.UpdateStatusOfDocuments((int)DIEnum.DocumentImportStatus.toImport, null, dashboardViewModel.ImportID, this.MysqlConnection);
                // Import is started if anything is waiting, even when AddDocument never set
                // StartImport because no document succeeded in this run.
                if (dashboardViewModel.NbDocstoImportTotal > 0)
                {
                    dashboardViewModel.StartImport = true;
                }

                dashboardViewModel.StopTreatement();
                dashboardViewModel.AddDIMessage(new DIMessage(
                    DIEnum.ReportAction.Info,
                    Resource.DataImporterUI_Message_EndExtraction));
                dashboardViewModel.ExtractionState = new DIMessage(DIEnum.ReportAction.Success, Resource.DataImporterUI_Status_Ended);
                LogManager.Info("End extraction from Mirovel", typeof(MirovelDataExtracter));
            }
            catch (Exception)
            {
                dashboardViewModel.EndExtraction = true;
                dashboardViewModel.ExtractionState = new DIMessage(DIEnum.ReportAction.ExtractionStatus, Resource.DataImporterUI_Status_Ended);
                dashboardViewModel.StopTreatement();
                throw;
            }
            finally
            {
                // Update rootpath with last mirovel date
                foreach (RootPath rootPath in mirovelConfig.RootPaths)
                {
                    // Runs whether the extraction succeeded or failed, so progress made before a
                    // failure is still saved. Root paths whose date was never moved away from the
                    // run's global ImportFromDate are left as they are.
                    if (string.IsNullOrEmpty(rootPath.ImportFromDate) == false
                        && rootPath.NbDocuments > 0
                        && rootPath.ImportFromDate != mirovelConfig.ImportFromDate)
                    {
                        // Moves the date 100 ms past the last extracted modification date and
                        // writes it in millisecond format. For example, a time of 12:00:00.250 is
                        // saved as 12:00:00.350.
                        rootPath.ImportFromDate = DateTime.Parse(rootPath.ImportFromDate).AddMilliseconds(100).ToString(MillisecondDateFormat);
                    }
                }

                // The configuration is saved only when one is linked to this import ID. Otherwise
                // the advanced dates live only in the in-memory configuration.
                Configuration config = DbAccess.GetConfigurationByImportID(dashboardViewModel.ImportID);
                if (config != null)
                {
                    mirovelConfig.Save(config.ConfigID);
                }
                
                // Clearing the caches makes the next ExtractDocuments call reload categories and
                // metadata for whatever import ID it receives.
                this.filingCategories = null;
                this.metadatas = null;
                // The fields are closed, not the getters, which would reopen a connection that is
                // not open; CloseConnection passes over a null connection.
                DbAccess.CloseConnection(this.sqlConnection);
                DbAccess.CloseConnection(this.mysqlConnection);
            }
        }

        /// <summary>
        /// To prepare counters
        /// - The number of documents to import
        /// - The number of documents to extract
        /// </summary>
        /// <param name="mirovelConfig">Mirovel configuration</param>
        /// <param name="dbConfig">Data importer database configuration</param>
        /// <param name="dashboardViewModel">Dashboard view model</param>
        private void PrepareCounters(MirovelConfig mirovelConfig, DbConfig dbConfig, DashboardViewModel dashboardViewModel)
        {
            // Replaces RootPaths with the list returned by the count query, so the per-root-path
            // NbDocuments values used by the extraction loop come from here. This must run before
            // that loop.
            mirovelConfig.RootPaths = DbAccessMirovel.GetNbDocumentsToExtract(
                mirovelConfig.RootPaths.ToList(), 
                mirovelConfig.ImportFromDate, 
                mirovelConfig.ImportToDate, 
                mirovelConfig, 
                this.SqlConnection, 
                dbConfig, 
                dashboardViewModel.RestartImport, 
                mirovelConfig.DbConfig.CommandTimeout);

            // number of documents to extract
            dashboardViewModel.NbDocsTotal = mirovelConfig.RootPaths.Sum(x => x.NbDocuments);

            // Both values are logged so a count of zero can be traced back to whether the run was
            // a restart.
            LogManager.Debug("RestartImport is " + dashboardViewModel.RestartImport.ToString(), typeof(DbAccessMirovel));
            LogManager.Debug($"Number of documents = {dashboardViewModel.NbDocsTotal}", typeof(DbAccessMirovel));
            dashboardViewModel.AddDIMessage(new DIMessage(
                DIEnum.ReportAction.Info,
                string.Format(Resource.DataImporterUI_Message_NbTotalDocsToExtract, dashboardViewModel.NbDocsTotal, mirovelConfig.ImportFromDate, mirovelConfig.ImportToDate)));

            // number of total documents to import (documents to extract + documents to import)
            dashboardViewModel.NbDocstoImportTotal =
                dashboardViewModel.NbDocsTotal
                + DbAccess.GetCountSourceDocuments(
                    dashboardViewModel.ImportID,
                    this.MysqlConnection);
        }

        /// <summary>
        /// To extract Data Import document filing categories
        /// </summary>
        /// <param name="doc">Document</param>
        private void ExtractDocumentFilingCategory(Document doc)
        {
            // Sets either IdFilingCategory or an error state on the document. Nothing is written
            // to the database here; AddDocument writes the outcome with the row.
            LogManager.Debug($"Start Extract Filing Category for document idSource {doc.IdSource}", typeof(MirovelDataExtracter));

            try
            {
                // The exact match compares IdDMS with the upper-cased path case-sensitively, so it
                // only finds IdDMS values stored in upper case. The prefix search below ignores
                // case.
                FilingCategory filingCategory =
                    this.FilingCategories.Where((x) => x.IdDMS == doc.Path.ToUpper())
                    .FirstOrDefault();
                // Wildcard fallback. Start paths are tried longest first, and for the first one
                // the document path begins with, the first category under that start path that is
                // a prefix of the document path is taken. StartWithDocPath must already be set,
                // which the extraction loop does for each page.
                if (filingCategory == null && this.StartWithDocPath.Any())
                {
                    foreach (string path in this.StartWithDocPath)
                    {
                        if (doc.Path.StartsWith(path, StringComparison.OrdinalIgnoreCase))
                        {
                            FilingCategory filingCategoryWithWildcard = this.FilingCategories
                                .Where(f => f.IdDMS.StartsWith(path, StringComparison.OrdinalIgnoreCase) && doc.Path.StartsWith(f.IdDMS, StringComparison.OrdinalIgnoreCase))
                                .FirstOrDefault();

                            // If the first matching start path yields no category, the loop goes
                            // on to shorter start paths that also prefix the document path.
                            if (filingCategoryWithWildcard != null)
                            {
                                filingCategory = filingCategoryWithWildcard;
                                break;
                            }
                        }
                    }
                }

                // A missing category does not throw. The document gets one error, Error status and
                // an import date with second precision, and AddDocument then stores only that
                // error for it.
                if (filingCategory == null)
                {
                    // filing category is required
                    if (doc.DocumentErrors == null)
                    {
                        doc.DocumentErrors = new List<DocumentError>();
                    }

                    doc.DocumentErrors.Add(new DocumentError(
                        Resource.DataImporter_ErrorWhileExtraction + Resource.DataImporter_DataExtracter_NoFilingCategoryFound));

                    doc.ImportStatus = (int)DIEnum.DocumentImportStatus.Error;
                    doc.ImportDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    LogManager.Error(
                        $"The document with the idSource: {doc.IdSource} is on error " +
                        $"because no filing category was found for the path {doc.Path} ",
                        typeof(MirovelDataExtracter));
                }
                else
                {
                    doc.IdFilingCategory = filingCategory.Id.ToString();
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a null path or a null StartWithDocPath, is rethrown
                // wrapped with the document's IdSource. AddDocument then rolls back.
                throw new Exception("Error extracting filing category for document with idSource" + doc.IdSource, ex);
            }

            LogManager.Debug($"End Extract Filing Category for document idSource {doc.IdSource}", typeof(MirovelDataExtracter));
        }

        /// <summary>
        /// To add documents to DataImporter
        /// If not restartImport:
        ///     - Check if document exists in dataimporter
        ///     - If exists, update : metadata, version, copy
        ///     - Otherwise insert
        /// Else :
        ///     - Add Document
        /// </summary>
        /// <param name="documents">Documents to insert in DataImporter</param>
        /// <param name="diDbConfig">Data importer database configuration</param>
        /// <param name="mirovelConfig">Mirovel configuration</param>
        private void AddDocumentsToDataImporter(
            List<Document> documents, 
            string rootPath, 
            ref MirovelConfig mirovelConfig, 
            DbConfig diDbConfig, 
            DashboardViewModel dashboardViewModel)
        {
            // Failures are kept per document: one document failing is counted and recorded, and
            // the rest of the page is still processed.
            LogManager.Debug($"Start AddDocumentsToDataImporter", typeof(MirovelDataExtracter));
            try
            {
                foreach (Document doc in documents)
                {
                    // An empty value means the document is inserted as new. A stored date means
                    // the staged row with doc.Id is updated instead.
                    string documentModificationDate = string.Empty;

                    try
                    {
                        LogManager.Debug($"Start Extract Document with idSource {doc.IdSource}", typeof(MirovelDataExtracter));
                        dashboardViewModel.SuspendTreatement();
                        dashboardViewModel.StopTreatement();
                        // The root path's date moves forward before any skip check, so skipped and
                        // failed documents also advance the resume point that the next page query
                        // and the saved configuration use. This relies on documents arriving in
                        // modification-date order.
                        mirovelConfig.RootPaths.Where((x) => x.Path == rootPath).First().ImportFromDate = doc.ModificationDate;

                        // On a restart, no lookup is made and every document goes down the insert
                        // path.
                        if (dashboardViewModel.RestartImport == false)
                        {
                            // check if document already exists in data importer
                            Document docInDataImporter = DbAccess.GetDocumentbyIdSource(doc.IdSource, dashboardViewModel.ImportID, this.MysqlConnection);
                            if (docInDataImporter != null)
                            {
                                // A document already staged with Error status is left as it is and
                                // taken out of both totals, so an error is not replaced by
                                // re-extraction.
                                if (docInDataImporter.ImportStatus == (int)DIEnum.DocumentImportStatus.Error)
                                {
                                    dashboardViewModel.NbDocsTotal--;
                                    dashboardViewModel.NbDocstoImportTotal--;
                                    continue;
                                }
                                else if (DateTime.Parse(docInDataImporter.ModificationDate) == DateTime.Parse(doc.ModificationDate))
                                {
                                    // document has not been modified since last import
                                    dashboardViewModel.NbDocsTotal--;
                                    dashboardViewModel.NbDocstoImportTotal--;
                                    continue;
                                }
                                else
                                {
                                    // A staged document waiting in toImport was already counted
                                    // among the staged documents, so only the import total is
                                    // lowered. It stays in NbDocsTotal because it is extracted
                                    // again.
                                    if (docInDataImporter.ImportStatus == (int)DIEnum.DocumentImportStatus.toImport)
                                    {
                                        dashboardViewModel.NbDocstoImportTotal--;
                                    }

                                    // Setting both values sends AddDocument down the update path
                                    // for the existing row.
                                    documentModificationDate = docInDataImporter.ModificationDate;
                                    doc.Id = docInDataImporter.Id;
                                }
                            }
                        }

                        this.AddDocument(documentModificationDate, doc, diDbConfig, mirovelConfig, rootPath, dashboardViewModel);
                    }
                    catch (Exception ex)
                    {
                        // A cancellation is neither logged nor counted here. Either kind of
                        // failure reaches the StopTreatement call below before the next document.
                        if (ex.GetType() != typeof(OperationCanceledException))
                        {
                            LogManager.Error($"Document with idSource {doc.IdSource} failed to insert in Data Importer database", typeof(MirovelDataExtracter), ex);
                            dashboardViewModel.NbDocsErrorExtraction++;
                            dashboardViewModel.AddDIMessage(new DIMessage(DIEnum.ReportAction.Info, string.Format(Resource.DataImporter_ErrorExtraction, doc.IdSource), "Red"));
                            // If the document was already stored, the error is attached to it.
                            // Otherwise a row is inserted so the failure is visible in staging.
                            // AddDocument resets Id to 0 on rollback of an insert, which sends
                            // rolled-back new documents down this insert path.
                            if (doc.Id > 0)
                            {
                                Utility.AddDocumentError(
                                    doc.Id,
                                    Resource.DataImporter_ErrorWhileExtraction + ex.Message,
                                    dashboardViewModel.ImportID,
                                    this.MysqlConnection);
                            }
                            else
                            {
                                // Inserts the document as it stands, including any category error
                                // state, then attaches the error to the new row's Id.
                                Utility.AddDocumentError(DbAccess.InsertDocument(doc, dashboardViewModel.ImportID, MysqlConnection),
                                    Resource.DataImporter_ErrorWhileExtraction + ex.Message,
                                    dashboardViewModel.ImportID,
                                    this.MysqlConnection);
                            }
                        }

                        // Checkpoint after a failed document, so a stop requested while it was
                        // being processed takes effect before the next one.
                        dashboardViewModel.StopTreatement();
                    }
                }
            }
            catch (Exception ex)
            {
                // Only failures outside the per-document handling, or ones the StopTreatement
                // checkpoint raises, reach here. They are logged unless they are cancellations,
                // and are always rethrown to the root-path loop.
                if (ex.GetType() != typeof(OperationCanceledException))
                {
                    LogManager.Error(
                        $"Error adding document to data importer",
                        typeof(MirovelDataExtracter),
                        ex);
                }

                throw;
            }

            // Not reached when an exception leaves the method.
            LogManager.Debug($"End AddDocumentsToDataImporter", typeof(MirovelDataExtracter));
        }

        /// <summary>
        /// To add a Mirovel document to Data Importer database
        /// </summary>
        /// <param name="document">Document</param>
        /// <param name="diDbConfig">Data importer database configuration</param>
        /// <param name="mirovelConfig">Mirovel configuration</param>
        private void AddDocument(
            string documentModificationDate,
            Document document, 
            DbConfig diDbConfig, 
            MirovelConfig mirovelConfig,
            string rootPath,
            DashboardViewModel dashboardViewModel)
        {
            // Declared outside the try so the catch can roll it back. It stays null if
            // BeginTransaction itself fails.
            MySql.Data.MySqlClient.MySqlTransaction mysqlTransaction = null;
            try
            {
                int nbVersion = 0;
                // Stays false on the error and comment-failure paths, so those documents are
                // counted as extraction errors even though their rows are committed.
                bool allVersionSuccess = false;

                // Every staging write for this document runs on this connection, from here until
                // the commit or the rollback.
                mysqlTransaction = this.MysqlConnection.BeginTransaction();

                // Runs before the row is written, so a category error or Error status set here is
                // stored with the row.
                this.ExtractDocumentFilingCategory(document);

                if (string.IsNullOrEmpty(documentModificationDate) == false)
                {
                    // Update path for a document already staged; its Id came from the lookup in
                    // AddDocumentsToDataImporter.
                    DbAccess.UpdateDocument(document.Id, null, dashboardViewModel.ImportID, this.MysqlConnection);

                    // Check if the document's modification date has a valid format
                    DateTime modificationDate;
                    // The source's new date is stored only when it parses, and it is normalised to
                    // millisecond precision, as the dates compared with it are.
                    if (DateTime.TryParse(document.ModificationDate, out modificationDate))
                    {
                        DbAccess.UpdateModificationDateOfDocument(
                            document.Id,
                            modificationDate.ToString(MillisecondDateFormat),
                            this.MysqlConnection);
                    }
                }
                else
                {
                    // The new row's Id is needed by every later step: comments, versions,
                    // metadata, copy and error records.
                    document.Id = DbAccess.InsertDocument(document, dashboardViewModel.ImportID, this.MysqlConnection);
                }

                // Only the first error message is stored. Comments, versions, metadata and copy
                // are all skipped for a document with errors.
                if (document.DocumentErrors != null && document.DocumentErrors.Any())
                {
                    DbAccess.InsertErrorMessage(document.Id, document.DocumentErrors.FirstOrDefault().ErrMessage, this.MysqlConnection);
                }
                else
                {
                    // Document Comments
                    if (AddDocumentComments(document, dashboardViewModel.ImportID, diDbConfig.CommandTimeout))
                    {
                        // Narrows the metadata definitions to the document's filing category.
                        // IdFilingCategory is always set on this path because a missing category
                        // would have added an error above.
                        var metadatasDocument = this.Metadatas.Where(x => x.FilingCategoryId == Convert.ToInt32(document.IdFilingCategory)).ToList();

                        // Document versions
                        nbVersion = this.AddDocumentVersionsToDataImporter(
                            document,
                            metadatasDocument,
                            documentModificationDate,
                            dashboardViewModel.ImportID,
                            diDbConfig.CommandTimeout);

                        // Any non-negative count counts as success; the case of no versions is
                        // finished just below.
                        if (nbVersion != -1)
                        {
                            // Document in success
                            allVersionSuccess = true;
                        }

                        // With no new versions, the parent row itself carries the metadata. With
                        // versions, only the last version gets it.
                        if (nbVersion == 0)
                        {
                            allVersionSuccess = this.InsertDocumentMetadatas(document, metadatasDocument, dashboardViewModel.ImportID, diDbConfig.CommandTimeout);
                        }

                        // Each version takes two version numbers, itself and its copy, so the
                        // parent's copy takes the number after the highest one staged under it.
                        // With 2 new versions of a new document, the copy gets 2*2+1 = 5. On
                        // failure, -1 gives -1.
                        int? numVersion = nbVersion == -1 ? -1 : DbAccess.GetMaxVersionNumber(document.Id, this.MysqlConnection) + 1;

                        // The copy's result is combined with the earlier outcome, so a failure in
                        // versions, metadata or copy marks the document as in error. The copy is
                        // still inserted after a version failure, with version -1.
                        allVersionSuccess = this.AddDocumentCopy(document, dashboardViewModel.ImportID, numVersion) && allVersionSuccess;
                    }
                }

                // The commit happens even when allVersionSuccess is false. Partial rows and error
                // records stay, and the document is reported as an extraction error instead of
                // being rolled back.
                mysqlTransaction.Commit();

                if (allVersionSuccess)
                {
                    LogManager.Info(
                        $"Document successufully extracted (idSource={document.IdSource}, Nb versions={nbVersion} (without copies and parent document))",
                        typeof(MirovelDataExtracter));
                    dashboardViewModel.NbDocsExtracted++;

                    // The first successful document signals that import can start while extraction
                    // goes on.
                    if (dashboardViewModel.StartImport == false)
                    {
                        dashboardViewModel.StartImport = true;
                    }
                }
                else
                {
                    LogManager.Error(
                        $"Document with idSource {document.IdSource} inserted in error",
                        typeof(MirovelDataExtracter));
                    dashboardViewModel.NbDocsErrorExtraction++;
                    dashboardViewModel.AddDIMessage(new DIMessage(DIEnum.ReportAction.Info, string.Format(Resource.DataImporter_ErrorExtraction, document.IdSource), "Red"));
                }
            }
            catch (Exception) 
            {
                if (mysqlTransaction != null)
                {
                    // Undoes every write made for this document in this call.
                    mysqlTransaction.Rollback();
                    // The Id of a row inserted here is cleared because the row no longer exists
                    // after the rollback. An updated row still exists and keeps its Id.
                    if (string.IsNullOrEmpty(documentModificationDate))
                    {
                        document.Id = 0;
                    }
                }

                // Rethrown so AddDocumentsToDataImporter records the failure and moves to the next
                // document.
                throw;
            }
        }

        /// <summary>
        /// To extract metadata and to insert it in DataImporter database
        /// </summary>
        /// <param name="document">Document</param>
        /// <param name="metadatasDocument">Document metadatas</param>
        /// <param name="importID">importID</param>
        /// <param name="timeout">Command timeout</param>
        /// <returns>True if success</returns>
        private bool InsertDocumentMetadatas(Document document, List<Metadata> metadatasDocument, int importID, int timeout)
        {
            // Failures are turned into false plus a document error rather than thrown, so the
            // caller's transaction goes on and commits.
            try
            {
                LogManager.Debug($"Start ExtractMetadatas for document with idSource {document.IdSource}", typeof(MirovelDataExtracter));

                // When the category has no metadata definitions, nothing is queried and the method
                // returns true.
                if (metadatasDocument.Any())
                {
                    var documentMetadatas = DbAccessMirovel.GetDocumentMetadatas(this.SqlConnection, document.IdSource, metadatasDocument, timeout, document);

                    foreach (var metadata in documentMetadatas)
                    {
                        // A parseable DateTime value keeps only its date part. A DateTime value
                        // that does not parse falls through to the replacement branch.
                        if (metadata.MetaType == (int)DIEnum.MetadataType.DateTime
                            && DateTime.TryParse(metadata.MetaValue, out var resultDate))
                        {
                            metadata.MetaValue = resultDate.ToString("yyyy-MM-dd");
                        }
                        else if (metadata.MetaValue != null && metadata.MetaType != (int)DIEnum.MetadataType.Money
                            && this.ReplaceValues.Any())
                        {
                            Tuple<string, string> valueFound =
                                this.ReplaceValues
                                .Where(x => x.Item1 == metadata.MetaValue)
                                .FirstOrDefault();

                            if (valueFound != null)
                            {
                                metadata.MetaValue = valueFound.Item2;
                            }
                        }

                        DbAccess.InsertDocumentMetadatas(document, metadata.MetaId, metadata.MetaValue, this.MysqlConnection);
                    }
                }
                else
                {
                    LogManager.Info($"No metadatas found for document with idSource {document.IdSource}", typeof(MirovelDataExtracter));
                }

                LogManager.Debug($"End ExtractMetadatas for document with idSource {document.IdSource}", typeof(MirovelDataExtracter));
                return true;
            }
            catch (Exception e)
            {
                LogManager.Error($"Error extracting metadata for document with idSource {document.IdSource}", typeof(MirovelDataExtracter), e);
                // The error is attached to the document passed in, which is the parent or the last
                // version.
                Utility.AddDocumentError(document.Id, Resource.DataImporter_ErrorWhileExtraction + Resource.DataImporter_ErrorWhileMetadatasExtraction, importID, this.MysqlConnection);
            }

            return false;
        }

        /// <summary>
        /// To add document versions to DataImporter database
        /// </summary>
        /// <param name="parentDoc">The parent document</param>
        /// <param name="metadatasDocument">Document metadatas</param>
        /// <param name="importID">importID</param>
        /// <param name="timeout">Command timeout</param>
        /// <returns>Nb of version found</returns>
        private int AddDocumentVersionsToDataImporter(
            Document parentDoc,
            List<Metadata> metadatasDocument,
            string documentModificationDate,
            int importID,
            int timeout)
        {
            // Result convention: the number of versions added, 0 when the source has none, -1
            // after the first failure.
            int nbVersion = 0;
            try
            {
                LogManager.Debug($"Start AddDocumentVersionsToDataImporter for document with idSource {parentDoc.IdSource}", typeof(MirovelDataExtracter));
                // The stored modification date is passed to the source query. It is empty for a
                // new document.
                List<Document> documentVersions = DbAccessMirovel.GetDocumentVersions(this.SqlConnection, parentDoc.IdSource, documentModificationDate, timeout);

                LogManager.Debug($"{documentVersions.Count} version(s) for document with idSource {parentDoc.IdSource}", typeof(MirovelDataExtracter));

                foreach (Document version in documentVersions)
                {
                    version.ParentId = parentDoc.Id;
                    // Each version asks for the current maximum under the parent, which includes
                    // copies already inserted. Starting from a parent with no children, the first
                    // version gets 1, its copy 2, and the second version 3.
                    version.Version = DbAccess.GetMaxVersionNumber(parentDoc.Id, this.MysqlConnection) + 1;
                    version.IdFilingCategory = parentDoc.IdFilingCategory;

                    version.Id = DbAccess.InsertDocument(version, importID, this.MysqlConnection);
                    // A returned Id of -1 marks a failed insert. The copy is still attempted
                    // before the result is checked.
                    bool versionInsert = version.Id != -1;

                    // Only the last version in the source list gets metadata. IndexOf finds it by
                    // reference, since the same list objects are compared.
                    if (documentVersions.IndexOf(version) == documentVersions.Count - 1)
                    {
                        versionInsert = this.InsertDocumentMetadatas(version, metadatasDocument, importID, timeout) && versionInsert;
                    }

                    if (this.AddDocumentCopy(version, importID) && versionInsert)
                    {
                        nbVersion = nbVersion + 1;
                        LogManager.Debug($"Version with idSource {version.IdSource} added for document with idSource {parentDoc.IdSource}", typeof(MirovelDataExtracter));
                    }
                    else
                    {
                        // Stops at the first failure. Versions inserted before it stay in the
                        // transaction, which AddDocument still commits.
                        nbVersion = -1;
                        break;
                    }
                }

                LogManager.Debug($"End AddDocumentVersionsToDataImporter for document with idSource {parentDoc.IdSource}", typeof(MirovelDataExtracter));
            }
            catch (Exception e)
            {
                LogManager.Error($"Error adding document version to data importer for document with idSource {parentDoc.IdSource}", typeof(MirovelDataExtracter), e);
                // The error goes to the parent document, not to the version being processed.
                Utility.AddDocumentError(parentDoc.Id, Resource.DataImporter_ErrorWhileExtraction + Resource.DataImporter_ErrorWhileVersionsExtraction, importID, this.MysqlConnection);
                nbVersion = -1;
            }

            return nbVersion;
        }

        /// <summary>
        /// To add document copy to DataImporter database
        /// </summary>
        /// <param name="doc">Document or Version document</param>
        /// <param name="importID">importID</param>
        /// <param name="numVersion">Document number version</param>
        private bool AddDocumentCopy(Document doc, int importID, int? numVersion = null)
        {
            // Returns false instead of throwing, so one failed copy does not stop the document's
            // other steps.
            bool success = false;
            try
            {
                LogManager.Debug($"Start AddDocumentCopy for idDocument: {doc.Id} <=> idDocumentSource : {doc.IdSource}", typeof(MirovelDataExtracter));

                Document docCopy = doc.Clone() as Document;
                // A version's copy hangs under the top parent; a parent's copy hangs under the
                // parent itself.
                docCopy.ParentId = doc.ParentId ?? doc.Id;
                // The copy gets its own folder under the document's path. For example, path A\B
                // with IdSource 42 gives A\B\#42\, named C42 with extension .pdf.
                docCopy.Path = Path.Combine(doc.Path, "#" + doc.IdSource) + "\\";
                docCopy.Name = "C" + doc.IdSource;
                // Without numVersion, the copy takes the number after its document's. AddDocument
                // always passes numVersion for the parent, which may be -1.
                docCopy.Version = doc.Version == null ? 1 : doc.Version + 1;

                if (numVersion != null)
                {
                    docCopy.Version = numVersion;
                }

                docCopy.Extension = ".pdf";

                DbAccess.InsertDocument(docCopy, importID, this.MysqlConnection);
                success = true;
                LogManager.Debug($"End AddDocumentCopy for idDocument: {doc.Id} <=> idDocumentSource : {doc.IdSource}", typeof(MirovelDataExtracter));
            }
            catch (Exception ex)
            {
                LogManager.Error($"Error adding copy for idDocument {doc.Id}", typeof(MirovelDataExtracter), ex);

                // For a document carrying a version number, the error is also attached to its
                // parent so the parent shows the failure. This reads ParentId.Value, which is set
                // for versions.
                if (doc.Version != null)
                {
                    Utility.AddDocumentError(doc.ParentId.Value, Resource.DataImporter_ErrorWhileExtraction + Resource.DataImporter_ErrorWhileVersionCopyExtraction, importID, this.MysqlConnection);
                }

                Utility.AddDocumentError(doc.Id, Resource.DataImporter_ErrorWhileExtraction + Resource.DataImporter_ErrorWhileCopyExtraction, importID, this.MysqlConnection);
            }

            return success;
        }

        /// <summary>
        /// To add document comments to DataImporter database
        /// </summary>
        /// <param name="document">Document</param>
        /// <param name="importID">importID</param>
        /// <param name="timeout">Command timeout</param>
        /// <returns>True if success</returns>
        private bool AddDocumentComments(Document document, int importID, int timeout)
        {
            // Comments inserted before a failure stay in the transaction. The false return stops
            // AddDocument from adding versions, metadata and a copy.
            try
            {
                List<string> documentComments = DbAccessMirovel.GetDocumentComments(this.SqlConnection, document.IdSource, timeout);

                foreach (var comment in documentComments)
                {
                    string encodedComment = this.EncodeComment(comment);
                    // Comments are stored against the staged row's Id, so for an updated document
                    // they are added alongside any comments already stored.
                    DbAccess.InsertComment(document.Id, encodedComment, this.MysqlConnection);
                }
            }
            catch (Exception ex)
            {
                LogManager.Error($"Error extracting comments for document with idSource {document.IdSource}", typeof(MirovelDataExtracter), ex);
                Utility.AddDocumentError(document.Id, Resource.DataImporter_ErrorWhileExtraction + Resource.DataImporter_ErrorWhileCommentsExtraction, importID, this.MysqlConnection);
                return false;
            }

            return true;
        }

        /// <summary>
        /// To encode comment ANSI to UTF-8
        /// </summary>
        /// <param name="comment">Value to encode</param>
        /// <returns>Value Encoded</returns>
        private string EncodeComment(string comment)
        {
            // The original text is the fallback when encoding throws.
            string returnValue = comment;

            try
            {
                LogManager.Debug($"Comment to encode {comment}", typeof(MirovelDataExtracter));
                // Reads the text's Windows-1252 bytes back as UTF-8, which repairs UTF-8 text that
                // had been read as 1252. For example, "Ã©" gives bytes C3 A9, which decode to "é".
                // Bytes that are not valid UTF-8 become replacement characters.
                byte[] bytesComment = Encoding.GetEncoding(1252).GetBytes(comment);
                returnValue = Encoding.UTF8.GetString(bytesComment);
                LogManager.Debug($"Comment encoded {returnValue}", typeof(MirovelDataExtracter));
            }
            catch (Exception ex)
            {
                LogManager.Error($"Error when encoding comment {comment}", typeof(MirovelDataExtracter), ex);
            }

            return returnValue;
        }

        /// <summary>
        /// To get StartWithDocPaths
        /// </summary>
        /// <param name="mirovelConfig">Mirovel configuration</param>
        /// <param name="rootPath">Mirovel rootPath</param>
        /// <returns>List of StartWithDocPaths</returns>
        private List<string> GetStartWithDocPaths(MirovelConfig mirovelConfig, string rootPath)
        {
            List<string> startWithDocPaths = new List<string>();
            try
            {
                // Only entries whose StartWith is the exact lower-case string "true" are used.
                // Each is joined under the root path.
                foreach (MirovelConfig.DocPath startWithDocPath in mirovelConfig.DocPaths.Where(p => p.StartWith == "true"))
                {
                    startWithDocPaths.Add(Path.Combine(rootPath, startWithDocPath.Value));
                }
            }
            catch (Exception ex)
            {
                // On failure, the paths collected so far are still returned.
                LogManager.Error($"Error when GetStartWithDocPaths for rootPath {rootPath}", typeof(MirovelDataExtracter), ex);
            }

            // Longest first, so ExtractDocumentFilingCategory tries the most specific start path
            // before shorter ones.
            return startWithDocPaths.OrderByDescending(item => item.Length).ToList();
        }
    }
}
