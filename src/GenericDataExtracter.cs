/*
 * Polls the configured shared folders for metadata files in XML, CSV or JSON, turns each into an
 * XmlDocument, and writes one or more document records with their metadata values into MySQL for
 * the current import. ExtractDocuments stores the config and the dashboard view model, then starts
 * Watcher on a background task. Watcher loops forever: it lists the matching files and hands each
 * one to ExtractDocument. ExtractDocument loads the file and calls ProcessDocumentMetadata, which
 * calls ExtractMetadataFromDocument once for each document the file describes. All of these share
 * the instance fields and the lazily reopened connection, so ExtractDocuments must run first.
 */
using DICommon;
using DataImporterDAO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Threading.Tasks;
using System.Threading;
using MySql.Data.MySqlClient;
using DataImporterDAO.WebService.Model;
using System.Data;
using System.IO.Compression;
using DICommon.Helper;
using DataImporterDAO.WebService;
using Helper = DICommon.Helper;
using Resources = DICommon.Resources;

namespace DIExtraction
{
    public class GenericDataExtracter
    {
        #region private GenericConfig currentGenericConfig
        /// <summary>
        /// Holds the object returned by Clone on the config passed to ExtractDocuments. Watcher
        /// reads the shared folders and the file extension from it on every pass.
        /// </summary>
        private GenericConfig currentGenericConfig;

        #endregion
        #region private DashboardViewModel currentDashboardViewModel
        /// <summary>
        /// Supplies the ImportID, the document counters, the status messages and the suspend and
        /// stop calls used throughout the class.
        /// </summary>
        private DashboardViewModel currentDashboardViewModel;

        #endregion
        #region public MySqlConnection MysqlConnection
        private MySqlConnection mysqlConnection;
        /// <summary>
        /// Opens a new connection whenever the field is null or not Open. ExtractDocument closes
        /// the connection after every file, so the next access here reopens it. The getter throws
        /// if DbConfig is null.
        /// </summary>
        public MySqlConnection MysqlConnection
        {
            get
            {
                if (DIConfig.DIConfigInstance.DbConfig == null)
                    throw new Exception("Database config is null");

                if (mysqlConnection == null || mysqlConnection.State != ConnectionState.Open)
                {
                    LogManager.Debug("Open MySQL connection", typeof(MirovelDataExtracter));
                    mysqlConnection = DbAccess.MySqlConnection(DIConfig.DIConfigInstance.DbConfig);
                    DbAccess.OpenConnection(mysqlConnection);
                    LogManager.Debug("MySQL connection opened", typeof(MirovelDataExtracter));
                }
                return mysqlConnection;
            }
        }
        #endregion
        #region public List<Metadata> Metadatas
        private List<Metadata> metadatas;
        /// <summary>
        /// Loaded on first access for the current ImportID and then cached for the life of the
        /// instance, so rows added to the database later are not seen. currentDashboardViewModel
        /// must already be set before this is read.
        /// </summary>
        public List<Metadata> Metadatas
        {
            get
            {
                if (metadatas == null)
                {
                    metadatas = DbAccess.GetAllMetadatas(currentDashboardViewModel.ImportID, MysqlConnection);
                }
                return metadatas;
            }
        }
        #endregion

        #region public void ExtractDocuments(GenericConfig genericConfig, DashboardViewModel dashboardViewModel)
        /// <summary>
        /// Returns as soon as Watcher is scheduled. Exceptions raised inside Watcher never reach
        /// this method's catch block.
        /// </summary>
        public void ExtractDocuments(GenericConfig genericConfig, DashboardViewModel dashboardViewModel)
        {
            //thread id
            try
            {
                // log4net ThreadContext values are stored per thread, so this tags log lines from
                // the thread that calls ExtractDocuments.
                log4net.ThreadContext.Properties["threadid"] = System.Threading.Thread.CurrentThread.ManagedThreadId;
            }
            catch (Exception) { //no need to fail since it's only logging context
            }

            try
            {
                LogManager.Info("Start generic documents extraction ", typeof(GenericDataExtracter));
                currentGenericConfig = genericConfig.Clone() as GenericConfig;
                currentDashboardViewModel = dashboardViewModel;

                // The token passed to StartNew only prevents the task from starting if the token
                // is already cancelled. Once Watcher runs, it ends only by an exception.
                Task.Factory.StartNew(() => Watcher(), dashboardViewModel.TokenSource.Token);
            }
            catch (Exception ex)
            {
                // A failure while taking the clone or scheduling the task marks the extraction as
                // ended and stops the treatment before rethrowing.
                this.currentDashboardViewModel.AddDIMessage(new DIMessage(DIEnum.ReportAction.StatusUpdate, ex.Message, "Red"));
                dashboardViewModel.EndExtraction = true;
                dashboardViewModel.ExtractionState = new DIMessage(DIEnum.ReportAction.ExtractionStatus, Resources.Resource.DataImporterUI_Status_Ended);
                dashboardViewModel.StopTreatement();

                throw;
            }
        }
        #endregion
        #region private string FindDocumentToExtract(string metadataFilePath)
        /// <summary>
        /// Returns the first file in the metadata file's folder whose base name matches the
        /// metadata file's base name, ignoring case and skipping the metadata file itself. For
        /// example, invoices.xml finds invoices.pdf. If several files match, such as invoices.pdf
        /// and invoices.tif, whichever Directory.GetFiles lists first is returned. If none match,
        /// an error is logged and an empty string is returned.
        /// </summary>
        private string FindDocumentToExtract(string metadataFilePath)
        {
            string documentPath = string.Empty;

            foreach (string path in Directory.GetFiles(Path.GetDirectoryName(metadataFilePath)).ToList())
            {
                if (Path.GetFileNameWithoutExtension(path).ToLower() == Path.GetFileNameWithoutExtension(metadataFilePath).ToLower() && path.ToLower() != metadataFilePath.ToLower())
                {
                    documentPath = path;
                    break;
                }
            }

            if (string.IsNullOrWhiteSpace(documentPath))
            {
                LogManager.Error(string.Format(string.Format("Cannot find document for associated metadata file {0}", metadataFilePath)), typeof(GenericDataExtracter));
            }

            return documentPath;
        }
        #endregion
        #region private void ExtractDocument(string metadataFilePath, GenericConfig genericConfig)
        /// <summary>
        /// Handles one metadata file from start to finish. Whatever the outcome, the connection is
        /// closed and the file is moved to the temp folder.
        /// </summary>
        private void ExtractDocument(string metadataFilePath, GenericConfig genericConfig)
        {           
            int idDocument = 0;
            // LoadMetadataFile overwrites this through its out parameter. Out parameters write
            // through to the caller, so if loading fails, the extension set before the failure is
            // still used for the move.
            string extension = ".xml";
            try
            {
                currentDashboardViewModel.AddDIMessage(new DIMessage(DIEnum.ReportAction.StatusUpdate, string.Format(Resources.Resource.DataImporterUI_StartExtractionOfMetadataFile, metadataFilePath), "Black"));
                LogManager.Info(string.Format(string.Format("Load metadata file {0}", metadataFilePath)), typeof(GenericDataExtracter));
                // Any load or conversion failure arrives here as a single generic exception that
                // carries the file path.
                var doc = LoadMetadataFile(genericConfig, metadataFilePath, out extension);

                //we need to pull the configuration with categories and metadata before reading or writing
                GenericConfig config = DbAccess.GetConfigurationByImportID(currentDashboardViewModel.ImportID).SerializedConfig as GenericConfig;

                // A null configuration adds a message only. No document record is created and no
                // counter changes, but the file is still moved in the finally block.
                if (config == null)
                {
                    LogManager.Error("Configuration is null ", typeof(GenericDataExtracter));
                    currentDashboardViewModel.AddDIMessage(new DIMessage(DIEnum.ReportAction.StatusUpdate, Resources.Resource.DataImporter_InvalidGenericConfiguration, "Red"));
                }
                else
                {
                    //from here calls ExtractMetadataFromDocument
                    ProcessDocumentMetadata(config, metadataFilePath, doc, out idDocument);
                }
            }
            catch (Exception ex)
            {
                // Only the exact OperationCanceledException type is rethrown unchanged so that
                // Watcher can end the extraction. Subclasses such as TaskCanceledException take
                // the error path below.
                if (ex.GetType() == typeof(OperationCanceledException))
                {
                    throw;
                }
                LogManager.Error("Exception ", typeof(GenericDataExtracter), ex);
                currentDashboardViewModel.NbDocsErrorExtraction++;
                // idDocument holds the last id that ProcessDocumentMetadata wrote through its out
                // parameter before the failure. A positive id gets the error attached. An id of 0
                // or -1 means no document row is known, so a placeholder error document is created
                // instead.
                if (idDocument > 0)
                {
                    Helper.Utility.AddDocumentError(idDocument, Resources.Resource.DataImporter_ErrorWhileExtraction + ex.Message, currentDashboardViewModel.ImportID, MysqlConnection);
                }
                else
                {
                    // An import without a filing category gets an error document without one.
                    int? idFilingCategory = DbAccess.GetsourceFilingCategory(currentDashboardViewModel.ImportID, Utility.MySqlConnectionInstance)?.Id;
                    string idFC = idFilingCategory?.ToString();
                    AddDocumentExtractionError(metadataFilePath, idFC, Resources.Resource.DataImporter_ErrorWhileExtraction + ex.Message);
                }
                currentDashboardViewModel.AddDIMessage(new DIMessage(DIEnum.ReportAction.StatusUpdate, string.Format(Resources.Resource.DataImporter_ErrorExtraction, metadataFilePath), "Red"));
            }
            finally
            {
                // Reading MysqlConnection here reopens a connection that is not open, only to
                // close it again.
                DbAccess.CloseConnection(MysqlConnection);
                // Runs even after a failure or a cancellation. If the move throws, that exception
                // replaces any exception already in flight and propagates to Watcher.
                MoveMetadataFileToTemp(metadataFilePath, extension, idDocument);
            }
        }
        #endregion
        #region AddDocumentExtractionError
        /// <summary>
        /// this function is used for extraction errors where the document is not found anymore, the mysql transaction is bypassed
        /// </summary>
        private void AddDocumentExtractionError(string file, string idFilingCategory, string errorMessage)
        {
            // Inserts a placeholder document named after the file, with a fresh Guid as IdSource
            // and outside any transaction, then attaches the error message to it. Every exception
            // is logged and swallowed, so a failure here cannot replace the caller's original
            // error.
            try
            {
                Document document = new Document
                {
                    IdSource = Guid.NewGuid().ToString(),
                    Name = Path.GetFileNameWithoutExtension(file),
                    Extension = Path.GetExtension(file)
                };
                // Stores the directory with a trailing backslash: C:\in\a.xml gives C:\in\. An
                // empty file name gives a lone backslash.
                document.Path = (string.IsNullOrEmpty(file) ? string.Empty : Path.GetDirectoryName(file)) + @"\";
                document.IdFilingCategory = idFilingCategory;
                // FileInfo.CreationTime does not throw for a missing file; it returns a fixed
                // default time instead.
                document.CreationDate = (string.IsNullOrEmpty(file) ? DateTime.Now : new FileInfo(file).CreationTime).ToString("yyyy-MM-dd HH:mm:ss");
                document.Id = DbAccess.InsertDocument(document, currentDashboardViewModel.ImportID, MysqlConnection);

                Helper.Utility.AddDocumentError(document.Id, errorMessage, currentDashboardViewModel.ImportID, MysqlConnection);
            }
            catch (Exception ex)
            {
                LogManager.Error("Error when adding extraction error ", typeof(GenericDataExtracter), ex);
                //no logging to gui, maybe the backend continue to work
            }
        }
        #endregion

        #region private int ExtractMetadataFromDocument(string path, XmlNode doc, string IdFilingCategory, List<Metadata> relativeDocumentMetadata)
        //this function pass a part of xml to insert, varying the xpath
        private int ExtractMetadataFromDocument(string path, XmlNode doc, string IdFilingCategory, List<Metadata> relativeDocumentMetadata)
        {
            // Inserts one document row, then one metadata row for each entry whose XPath resolves
            // against doc, all inside a transaction on the shared connection. doc is either the
            // whole metadata document or a single record node. The method returns the new document
            // id, or -1 if the document insert itself failed. It also returns the id when a later
            // step fails, because the document row is kept in that case.
            LogManager.Debug("Start ExtractDocument " + path, typeof(GenericDataExtracter));
            // Stays at -1 until InsertDocument returns. The catch block relies on this to decide
            // between keeping the row and rolling back.
            int idDocument = -1;

            //safety net : begin a mysql transaction to not add an inconsistent document
            MySqlTransaction mysqlTransaction = MysqlConnection.BeginTransaction();

            try
            {
                // path is the document file that the metadata describes, not the metadata file. It
                // may point anywhere, including to a file that does not exist.
                Document document = new Document
                {
                    IdSource = Guid.NewGuid().ToString(),
                    Name = Path.GetFileNameWithoutExtension(path),
                    Extension = Path.GetExtension(path),
                    Path = (string.IsNullOrEmpty(path) ? string.Empty : Path.GetDirectoryName(path)) + @"\",
                    IdFilingCategory = IdFilingCategory,
                    CreationDate = (string.IsNullOrEmpty(path) ? DateTime.Now : new FileInfo(path).CreationTime).ToString("yyyy-MM-dd HH:mm:ss")
                };

                document.Id = DbAccess.InsertDocument(document, currentDashboardViewModel.ImportID, MysqlConnection);
                idDocument = document.Id;

                foreach (Metadata metadata in relativeDocumentMetadata)
                {
                    LogManager.Debug("Get value for metadata with XPath " + metadata.MetadataXPath, typeof(GenericDataExtracter));
                    // The XPath is evaluated with doc as the context node. An absolute XPath still
                    // resolves from the document root even when doc is a record node.
                    XmlNode metadataNode = doc.SelectSingleNode(metadata.MetadataXPath);

                    // A missing node writes no row and only logs at info level. IsMandatory is not
                    // checked here.
                    if (metadataNode != null)
                    {
                        // InnerText reads a text node, an attribute and an element alike.
                        string value = metadataNode.InnerText;

                        // ValidateMetadataValue throws on a date or number it cannot parse. The
                        // catch block then keeps the document and commits the rows written so far.
                        value = ValidateMetadataValue(metadata, metadataNode, value);

                        LogManager.Debug("Metadata XPath " + metadata.MetadataXPath + " value: " + value, typeof(GenericDataExtracter));
                        DbAccess.InsertDocumentMetadatas(document, metadata.Id, value, MysqlConnection);
                    }
                    else
                    {
                        LogManager.Info("Metadata with XPath " + metadata.MetadataXPath + " for document with path " + path + " not found", typeof(GenericDataExtracter));
                    }
                }

                // Commit comes only after every metadata row is written, so a document that
                // succeeds lands in the database with all its values.
                mysqlTransaction.Commit();
                LogManager.Info(string.Format(string.Format("Document successufully extracted {0}", path)), typeof(MirovelDataExtracter));
                currentDashboardViewModel.NbDocsExtracted++;
                // Set to true on the first successful document and never reset here. The log line
                // describes this as starting the import to the portal.
                if (!currentDashboardViewModel.StartImport)
                {
                    LogManager.Debug("Start import document to portal", typeof(MirovelDataExtracter));
                    currentDashboardViewModel.StartImport = true;
                }
                LogManager.Debug("End ExtractDocument ", typeof(GenericDataExtracter));
            }
            catch (Exception ex)
            {
                // If the document row exists, the error is attached and the transaction is
                // committed, which keeps the document and any metadata rows written before the
                // failure. Otherwise the transaction is rolled back and a placeholder document is
                // written outside the transaction.
                if (idDocument > -1)
                {
                    Helper.Utility.AddDocumentError(idDocument, Resources.Resource.DataImporter_ErrorWhileExtraction + ex.Message, currentDashboardViewModel.ImportID, mysqlConnection);
                    mysqlTransaction.Commit();
                }
                else
                {
                    //Exception occurs while adding a document
                    mysqlTransaction.Rollback();
                    AddDocumentExtractionError(path, IdFilingCategory, Resources.Resource.DataImporter_ErrorWhileExtraction + ex.Message);
                }
                currentDashboardViewModel.NbDocsErrorExtraction++;
                currentDashboardViewModel.AddDIMessage(new DIMessage(DIEnum.ReportAction.StatusUpdate, string.Format(Resources.Resource.DataImporter_ErrorExtraction, doc?.BaseURI.Replace("file:///", string.Empty).Replace("/", "\\")), "Red"));
                LogManager.Error(string.Format(string.Format("Error when extracting document {0}", path)), typeof(GenericDataExtracter), ex);
            }

            // -1 here means no document row exists. ExtractDocument passes a value of 0 or less to
            // the placeholder path.
            return idDocument;
        }
        #endregion
        #region private XmlDocument LoadMetadataFile(GenericConfig genericConfig, string metadataFilePath, out string extension)
        /// <summary>
        /// Chooses the loader by the configured FileExtension. XML and any unlisted value are
        /// loaded directly, while CSV and JSON are converted to XML. The original exception is
        /// discarded and replaced by one that names the file.
        /// </summary>
        private XmlDocument LoadMetadataFile(GenericConfig genericConfig, string metadataFilePath, out string extension)
        {
            XmlDocument doc = new XmlDocument();
            // Assigned first so the out value is defined even when loading throws.
            extension = ".xml";
            try
            {
                switch (genericConfig.FileExtension)
                {
                    case DIEnum.FileExtension.XML:
                        doc.Load(metadataFilePath);
                        break;
                    case DIEnum.FileExtension.CSV:
                        extension = ".csv";
                        // Only the first character of CsvSeparator is used, so ";," separates on
                        // ';'. An empty separator string throws and becomes the generic load
                        // error.
                        doc = DIUtility.ConvertCsvtoXml(metadataFilePath, genericConfig.CsvSeparator[0], genericConfig.IsCsvWithHeader, false);
                        break;
                    case DIEnum.FileExtension.JSON:
                        extension = ".json";
                        doc = DIUtility.ConvertJsontoXml(metadataFilePath);
                        break;
                    default:
                        doc.Load(metadataFilePath);
                        break;
                }
            }
            catch (Exception)
            {
                throw new Exception(string.Format(Resources.Resource.DataImporter_ErrorLoadingMetadataFile, metadataFilePath));
            }
            return doc;
        }
        #endregion
        #region private void MoveMetadataFileToTemp(string metadataFilePath, string extension, int idDocument)
        /// <summary>
        /// The target name is built as temp folder, then document id, an underscore, and the
        /// metadata file name, for example 0_invoices.xml. On a name clash a counter suffix from _0
        /// upwards is tried until a free name is found.
        /// </summary>
        private void MoveMetadataFileToTemp(string metadataFilePath, string extension, int idDocument)
        {
            // Any failure, including a missing source file or temp folder, is rethrown wrapped
            // with the metadata path and the inner exception. Because ExtractDocument calls this
            // from its finally block, the error then reaches Watcher.
            try
            {
                LogManager.Debug(string.Format("Move metadata file {0} to temp folder", metadataFilePath), typeof(GenericDataExtracter));
                if (!Directory.Exists(DIConst.ImportsDataFolderTemp))
                {
                    Directory.CreateDirectory(DIConst.ImportsDataFolderTemp);
                }
                int i = 0;
                // The temp folder constant is joined directly to the id with no separator added.
                // idDocument can be 0 or -1 here, which gives names such as -1_invoices.xml.
                string newPath = string.Format("{0}{1}_{2}", DIConst.ImportsDataFolderTemp, idDocument, Path.GetFileNameWithoutExtension(metadataFilePath));
                string originalNewPath = newPath;
                //test if file exists and if it does add iterator
                while (File.Exists(newPath + extension))
                {
                    newPath = originalNewPath + "_" + i++;
                }
                // The loop above leaves the target name free, so File.Move does not fail on an
                // existing destination.
                File.Move(metadataFilePath, newPath + extension);
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format(Resources.Resource.DataImporter_CannotDeleteXMLFile, metadataFilePath), ex);
            }
        }
        #endregion

        #region private void ProcessDocumentMetadata(GenericConfig config, string metadataFilePath, XmlDocument doc, out int idDocument)
        //loops over the metadata of all documents described with the same structure in one metadata file
        private void ProcessDocumentMetadata(GenericConfig config, string metadataFilePath, XmlDocument doc, out int idDocument)
        {
            // Reset so that ExtractDocument sees 0 if a failure happens before any document is
            // extracted.
            idDocument = 0;
            string path = string.Empty;
            try
            {
                // If the first lookup returns null, it is repeated once. If the second also
                // returns null, reading fc.Id throws, and that exception is logged and rethrown
                // below.
                FilingCategory fc = DbAccess.GetsourceFilingCategory(currentDashboardViewModel.ImportID, Utility.MySqlConnectionInstance);
                LogManager.Info($"First try GetsourceFilingCategory - FCId = {fc?.Id}", GetType());
                if (fc == null)
                {
                    fc = DbAccess.GetsourceFilingCategory(currentDashboardViewModel.ImportID, Utility.MySqlConnectionInstance);
                    LogManager.Info($"Second try GetsourceFilingCategory - FCId = {fc?.Id}", GetType());
                }
                int idCat = fc.Id;
                string idFilingCategory = idCat.ToString();

                // Keeps only the metadata defined for this filing category. The id is turned into
                // a string and back to an int for the comparison.
                List<Metadata> metadataFromGenericDb = Metadatas.Where(x => x.FilingCategoryId == Convert.ToInt32(idFilingCategory)).ToList();

                // UseSameName means one metadata file describes exactly one document, which sits
                // beside it under the same base name. If no such file is found, the path falls
                // back to the .pdf name, so invoices.xml gives invoices.pdf whether or not that
                // file exists.
                if (config.UseSameName)
                {
                    currentDashboardViewModel.NbDocsTotal++;
                    currentDashboardViewModel.NbDocstoImportTotal++;
                    path = FindDocumentToExtract(metadataFilePath);

                    if (string.IsNullOrEmpty(path))
                    {
                        path = Path.ChangeExtension(metadataFilePath, ".pdf");
                    }

                    // The whole XmlDocument is passed, so the metadata XPaths are used exactly as
                    // stored.
                    idDocument = ExtractMetadataFromDocument(path, doc, idFilingCategory, metadataFromGenericDb);
                }
                else
                {
                    // In this mode one metadata file lists many documents. Bracketed predicates
                    // are removed from every metadata XPath with a greedy match, so
                    // /a/b[1]/c[@x]/d becomes /a/b/d. FileXPath is added unchanged, and
                    // Utility.GetCommonStartingXPath computes a shared prefix. That prefix then
                    // selects the record nodes and is trimmed from each XPath.
                    List<Metadata> relativeDocumentMetadata = new List<Metadata>();
                    //grab the common starting xpath of the metadata and the file node
                    string commonStartingPath = Utility.GetCommonStartingXPath(
                        new List<string>(metadataFromGenericDb.Select(x => Regex.Replace(x.MetadataXPath, @"\[.*\]", "")).ToList()) { config.FileXPath }
                        .ToArray());

                    //create a customized xpath object to read and insert
                    foreach (Metadata metadata in metadataFromGenericDb)
                    {
                        // Replace removes the prefix plus a slash wherever it appears, so
                        // /Docs/Doc/Title becomes Title. An XPath such as /Docs/Doc[1]/Title does
                        // not contain the prefix literally, so it stays absolute and resolves from
                        // the root.
                        string metadataXPath = metadata.MetadataXPath;
                        relativeDocumentMetadata.Add(new Metadata
                        {
                            FilingCategoryId = metadata.FilingCategoryId,
                            Id = metadata.Id,
                            IdDMS = metadata.IdDMS,
                            IsMandatory = metadata.IsMandatory,
                            MetadataSettings = metadata.MetadataSettings,
                            MetadataXPath = metadataXPath.Replace(commonStartingPath + "/", string.Empty)
                        });
                    }

                    // Each node that matches the prefix counts as one document. Both totals are
                    // increased by the node count before any record is processed.
                    XmlNodeList xmlNodeList = doc.SelectNodes(commonStartingPath);
                    currentDashboardViewModel.NbDocsTotal += xmlNodeList.Count;
                    currentDashboardViewModel.NbDocstoImportTotal += xmlNodeList.Count;

                    foreach (XmlNode xmlNode in xmlNodeList)
                    {
                        // Called before each record, just as Watcher calls them before each pass
                        // and each file.
                        currentDashboardViewModel.SuspendTreatement();
                        currentDashboardViewModel.StopTreatement();

                        XmlNode firstOccurence = xmlNode.SelectSingleNode(config.FileXPath.Replace(commonStartingPath + "/", ""));
                        if (firstOccurence != null)
                        {
                            // Strips line breaks and tabs and then trims, so a node text of a
                            // newline, spaces and C:\docs\a.pdf followed by a tab gives
                            // C:\docs\a.pdf. A path that ends up empty skips the record silently,
                            // although the record was already counted in the totals.
                            path = firstOccurence.InnerText.Replace("\r", string.Empty).Replace("\n", string.Empty).Replace("\t", string.Empty).Trim();

                            if (!string.IsNullOrEmpty(path))
                            {
                                // Overwritten for each record, so after the loop idDocument holds
                                // the last record's id. ExtractDocument uses that id to name the
                                // moved file.
                                idDocument = ExtractMetadataFromDocument(path, xmlNode, idFilingCategory, relativeDocumentMetadata);
                            }
                        }
                        else
                        {
                            // A record without the file node is counted as an error. It gets its
                            // own placeholder document named after the metadata file, so there is
                            // one placeholder per such record.
                            currentDashboardViewModel.AddDIMessage(new DIMessage(DIEnum.ReportAction.StatusUpdate, Resources.Resource.DataImporter_DataExtracter_NoNodePathConfigured, "Red"));
                            LogManager.Info("Metadata with XPath " + config.FileXPath + " for document is not found", typeof(GenericDataExtracter));
                            currentDashboardViewModel.NbDocsErrorExtraction++;
                            AddDocumentExtractionError(metadataFilePath, idFilingCategory, Resources.Resource.DataImporter_ErrorWhileExtraction + Resources.Resource.DataImporter_DataExtracter_NoNodePathConfigured);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged here and rethrown so that ExtractDocument records the error and still
                // moves the file.
                LogManager.Error(string.Format("Error in ProcessDocumentMetadata: {0}", metadataFilePath), GetType(), ex);
                throw;
            }

        }
        #endregion


        #region private string ValidateMetadataValue(Metadata metadata, XmlNode metadataNode, string value)
        /// <summary>
        /// Returns the text to store. Non-empty dates are normalized to yyyy-MM-dd, numbers are
        /// cleaned of separators, and all other types and empty dates pass through unchanged.
        /// </summary>
        private string ValidateMetadataValue(Metadata metadata, XmlNode metadataNode, string value)
        {
            if (metadata.MetadataSettings?.Type == DIEnum.MetadataTypeEnum.Date && !string.IsNullOrEmpty(value))
            {
                DateTime outDate = DateTime.MinValue;
                // A null provider means the current culture is used. On failure outDate stays at
                // MinValue, so a value that parses exactly to MinValue is rejected as well. A
                // value in the configured format, such as dd/MM/yyyy, is rewritten as
                // year-month-day.
                DateTime.TryParseExact(value, metadata.MetadataSettings?.DateFormat, null, System.Globalization.DateTimeStyles.None, out outDate);
                value = outDate.ToString("yyyy-MM-dd");
                if (outDate == DateTime.MinValue)
                {
                    throw new Exception(string.Format(Resources.Resource.DataImporter_ErrorExtractionDateFormat, metadata.IdDMS, metadataNode.InnerText, metadata.MetadataSettings?.DateFormat));
                }
            }
            else if (metadata.MetadataSettings?.Type == DIEnum.MetadataTypeEnum.Decimal || metadata.MetadataSettings?.Type == DIEnum.MetadataTypeEnum.Numeric)
            {
                // The stored text is the original value, with the group separator removed and the
                // configured decimal separator turned into a comma. For example, "1.234,5" with
                // group "." and separator "," becomes "1234,5". The separators are replaced before
                // the parse, and the result only has to parse under the current culture; a value
                // that fails the parse throws with the raw node value.
                if (!string.IsNullOrEmpty(metadata.MetadataSettings?.GroupNumeric))
                {
                    value = value.Replace(metadata.MetadataSettings?.GroupNumeric, string.Empty);
                }
                if (!string.IsNullOrEmpty(metadata.MetadataSettings?.DecimalSeparator))
                {
                    value = value.Replace(metadata.MetadataSettings?.DecimalSeparator, ",");
                }
                // An empty value also fails both parses and throws. The int parse is tried only
                // after the decimal parse has failed.
                if (!decimal.TryParse(value, out decimal outDecimal) && !int.TryParse(value, out int outInteger))
                {
                    throw new Exception(string.Format(Resources.Resource.DataImporter_ErrorExtractionDecimalType, metadata.IdDMS, metadataNode.InnerText, metadata.MetadataSettings?.Type));
                }
            }

            return value;
        }
        #endregion

        #region private void Watcher()
        /// <summary>
        /// Polls the shared folders every 5 seconds in an endless loop. The method ends only
        /// through an exception, including cancellation.
        /// </summary>
        private void Watcher()
        {
            // Holds the remote connections opened during the current pass. They are disposed at
            // the end of each pass, and again in the finally block if a pass is interrupted.
            List<UNCAccessWithCredentials> remoteConnections = new List<UNCAccessWithCredentials>();
            try
            {
                while (true)
                {
                    currentDashboardViewModel.SuspendTreatement();
                    currentDashboardViewModel.StopTreatement();
                    LogManager.Debug("Watch for xml metadata file", typeof(GenericDataExtracter));

                    foreach (SharedFolder folder in currentGenericConfig.SharedFolders)
                    {
                        // A failed or unreachable remote connection is only logged. The listing
                        // loop below still tries the folder and skips it if Directory.Exists is
                        // false.
                        if (folder.UseRemoteFolder)
                        {
                            // The credentialed connection is kept while the files below are listed
                            // and extracted, and released at the end of the pass.
                            UNCAccessWithCredentials unc = new UNCAccessWithCredentials();
                            // The connection is added before NetUseWithCredentials is called, so
                            // it is disposed even when the connect attempt fails.
                            remoteConnections.Add(unc);
                            if (unc.NetUseWithCredentials(folder.Value, folder.RemoteFolderSettings.Login, folder.RemoteFolderSettings.Domain, folder.RemoteFolderSettings.Password))
                            {
                                if (string.IsNullOrEmpty(folder.Value) || !Directory.Exists(folder.Value))
                                {
                                    LogManager.Error(string.Format($"{folder.Value} is empty or not accessible."), typeof(GenericDataExtracter));
                                }
                            }
                            else
                            {
                                LogManager.Error(string.Format(Resources.Resource.DataImporter_RemoteFolderAccessError, folder.Value), typeof(GenericDataExtracter));
                            }
                        }
                    }

                    LogManager.Debug("Start getting files in shared folders", typeof(GenericDataExtracter));
                    List<string> filesInFolders = new List<string>();
                    foreach (SharedFolder sfolder in currentGenericConfig.SharedFolders)
                    {
                        // The pattern is * plus the configured extension. An unlisted
                        // FileExtension leaves * in place, which matches every file. A
                        // three-letter extension pattern in Directory GetFiles also matches longer
                        // extensions that start with it, so *.xml matches a.xmlx.
                        string searchPattern = "*";
                        // A missing or unreachable folder is skipped in this pass; the others are
                        // still read.
                        if (!Directory.Exists(sfolder.Value))
                        {
                            LogManager.Error($"{sfolder.Value} is empty or not accessible.", typeof(GenericDataExtracter));
                            continue;
                        }
                        DirectoryInfo folder = new DirectoryInfo(sfolder.Value);

                        if (currentGenericConfig.FileExtension == DIEnum.FileExtension.XML)
                        {
                            searchPattern += ".xml";
                        }
                        else if (currentGenericConfig.FileExtension == DIEnum.FileExtension.CSV)
                        {
                            searchPattern += ".csv";
                        }
                        else if (currentGenericConfig.FileExtension == DIEnum.FileExtension.JSON)
                        {
                            searchPattern += ".json";
                        }

                        if (sfolder.IncludeSubFolders)
                        {
                            LogManager.Debug("Loop over AllDirectories in" + sfolder.Value, typeof(GenericDataExtracter));
                            // AllDirectories includes every subfolder below the shared folder.
                            filesInFolders.AddRange(folder.GetFiles(searchPattern, SearchOption.AllDirectories).Select(p => p.FullName).ToList());
                        }
                        else
                        {
                            LogManager.Debug("Loop over " + sfolder.Value, typeof(GenericDataExtracter));
                            filesInFolders.AddRange(folder.GetFiles(searchPattern, SearchOption.TopDirectoryOnly).Select(p => p.FullName).ToList());
                        }
                    }
                    LogManager.Debug("End getting files in shared folders", typeof(GenericDataExtracter));

                    // filesInFolders is never null at this point, so only the count decides
                    // whether the info line is written.
                    if (filesInFolders != null && filesInFolders.Count > 0)
                    {
                        LogManager.Info($"{filesInFolders?.Count} file(s) to extract for import id {currentDashboardViewModel.ImportID}", typeof(GenericDataExtracter));
                    }

                    //list files in shared folders from config
                    foreach (string path in filesInFolders)
                    {
                        // Files are processed one after another in listing order. An exception
                        // that escapes ExtractDocument, such as a cancellation or a failed move,
                        // ends the whole Watcher.
                        ExtractDocument(path, currentGenericConfig);

                        currentDashboardViewModel.SuspendTreatement();
                        currentDashboardViewModel.StopTreatement();
                    }

                    // Clear leaves the list empty, so the finally block only disposes connections
                    // from an unfinished pass.
                    remoteConnections.ForEach(unc => unc.Dispose());
                    remoteConnections.Clear();
                    // The sleep does not observe the cancellation token, so a cancel takes effect
                    // at the next suspend or stop call.
                    Thread.Sleep(5000);
                }

            }
            catch (Exception ex)
            {
                // Both branches mark the extraction as ended. Only the non-cancellation branch
                // also logs the exception and calls StopTreatement.
                if (ex.GetType() == typeof(OperationCanceledException))
                {
                    currentDashboardViewModel.EndExtraction = true;
                    currentDashboardViewModel.ExtractionState = new DIMessage(DIEnum.ReportAction.ExtractionStatus, Resources.Resource.DataImporterUI_Status_Ended);
                    currentDashboardViewModel.AddDIMessage(new DIMessage(DIEnum.ReportAction.StatusUpdate, ex.Message, "Red"));
                    currentDashboardViewModel.AddDIMessage(new DIMessage(DIEnum.ReportAction.StatusUpdate, Resources.Resource.DataImporterUI_Message_EndExtraction));
                }
                else
                {
                    LogManager.Error("An error encountred on Watcher for generic data extracter", typeof(GenericDataExtracter), ex);
                    currentDashboardViewModel.AddDIMessage(new DIMessage(DIEnum.ReportAction.StatusUpdate, ex.Message, "Red"));
                    currentDashboardViewModel.EndExtraction = true;
                    currentDashboardViewModel.ExtractionState = new DIMessage(DIEnum.ReportAction.ExtractionStatus, Resources.Resource.DataImporterUI_Status_Ended);
                    currentDashboardViewModel.StopTreatement();
                }

                // The task returned by StartNew is not kept in ExtractDocuments, so this rethrow
                // only faults that task.
                throw;
            }
            finally
            {
                // Releases the remote connections still held by a pass that an exception
                // interrupted.
                remoteConnections.ForEach(unc => unc.Dispose());
            }

        }
        #endregion
    }
}
