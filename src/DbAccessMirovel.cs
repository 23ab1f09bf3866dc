/*
 * Reads documents and their details from a SQL Server document store for import: counts per root
 * path, pages of 100 current documents, metadata values, older versions and XML comments. SQL text
 * is built from constant templates in two steps. QueryFilterDocPath first swaps {FILTERDOCPATH}
 * for a doc_path filter, then string.Format fills the numbered slots with a date clause.
 * AddCommandDateParameters then supplies only the date parameters that clause names.
 * GetNbDocumentsToExtract settles each root's date range and count, and GetSourceDocuments reads
 * that root in row-number windows. Every method runs its commands on a connection the caller
 * supplies, and none opens or closes it.
 */
using DataImporterDAO;
using DataImporterDAO.DIEnum;
using DICommon;
using DICommon.Resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Data.SqlClient;
using System.Linq;
using System.Xml.Serialization;

namespace DIExtraction
{
    /// <summary>
    /// Holds no state beyond constant SQL text. Values that link the calls, such as the dates
    /// chosen per root, are passed in by the caller each time.
    /// </summary>
    public static class DbAccessMirovel
    {
        /// <summary>
        /// These metadata names are not read from doc_variable but taken from the document's own
        /// creation or modification date. Names are upper-cased before comparison, so any casing in
        /// configuration matches.
        /// </summary>
        private const string MirovelCreationDate = "CREATIONDATEMIROVEL";
        private const string MirovelModificationDate = "MODIFICATIONDATEMIROVEL";

        #region Query

        #region Get documents
        private const string selectMirovelSourceDocuments = @"SELECT *
                                                           FROM (SELECT ROW_NUMBER() OVER(ORDER BY (CASE WHEN doc_updatedate is null THEN doc_creationdate ELSE doc_updatedate END)) NUM,doc_docid, doc_root, doc_path,doc_name,doc_ext,convert(char(23),convert(Datetime,doc_creationdate,101),121) as doc_creationdate,convert(char(23),convert(Datetime,(CASE WHEN doc_updatedate is null THEN doc_creationdate ELSE doc_updatedate END),101),121) as doc_updatedate
                                                                        FROM doc_documents
                                                                        WHERE doc_root = @rootPath AND doc_version = '' {0} {FILTERDOCPATH}) QueryResult
                                                                WHERE NUM >= @startIndex AND NUM <= @lastIndex";

        #endregion

        #region Get metadatas
        /// <summary>
        /// Reads the doc_variable rows of one document, each with its text, number and date
        /// columns; the date comes back as style 121 text. The table is named with its database and
        /// schema, while the other queries use the connection's current database. The text ends in
        /// a space so GetDocumentMetadatas can append its AND [var_name] in (...) clause directly.
        /// </summary>
        private const string selectMirovelMetadata = @"SELECT [var_name] as MetadataId , [var_value] as MetadataValue, var_num as MetadataValueNum, convert(varchar, [var_date], 121) as MetadataValueDate
                                                           FROM [DOCUMENT].[dbo].[doc_variable]
                                                          where var_docid =@var_docid ";
        #endregion

        #region Get versions
        /// <summary>
        /// Older versions point to their parent through Doc_VerParentId. The row number ordered by
        /// doc_version becomes the Version value, counting 1, 2, 3 and so on. It is numbered over
        /// all versions of the parent in the inner query, before a date clause appended to the
        /// outer WHERE filters them.
        /// </summary>
        private const string selectMirovelDocumentVersions = @"SELECT docVersion, doc_docid, doc_root, doc_name, doc_path, doc_ext, doc_verparentid, convert(char(23),convert(Datetime,doc_creationdate,101),121) as doc_creationdate,convert(char(23),convert(Datetime,doc_updatedate,101),121) as doc_updatedate
                                                                   FROM (SELECT ROW_NUMBER() OVER(ORDER BY doc_version) docVersion, doc_documents.* FROM doc_documents
                                                                  WHERE Doc_VerParentId = @Doc_VerParentId) QueryResult WHERE docVersion > 0 ";
        #endregion

        #region Get documents count
        /// <summary>
        /// Counts current documents of one root using the same slots as the paging query. This
        /// keeps count and pages in step for the same dates and paths.
        /// </summary>
        private const string selectCountDocumentsByPath = @"SELECT COUNT(*) FROM doc_documents WHERE doc_version = '' AND doc_root = @rootPath {0} {FILTERDOCPATH}";
        /// <summary>
        /// Same count over several roots at once. {0} must receive a ready, quoted list of root
        /// values for IN, and {1} the date clause.
        /// </summary>
        private const string selectCountDocuments = @"SELECT COUNT(*) FROM doc_documents WHERE doc_version = '' AND doc_root in ({0}) {1} {FILTERDOCPATH}";
        #endregion

        #region Get comments
        /// <summary>
        /// GetDocumentComments reads only the first com_info row returned. Its content is the XML
        /// mapped by the Comments classes at the end of this file.
        /// </summary>
        private const string selectDocumentComments = @"SELECT com_info FROM doc_comment WHERE com_docid = @docId";
        #endregion

        #region Date filter

        private static string ClauseDateFromTo = " AND ((CASE WHEN doc_updatedate is null THEN doc_creationdate ELSE doc_updatedate END) BETWEEN @importFromDate AND @importToDate)";
        private const string ClauseDateFrom  =  " AND ((CASE WHEN doc_updatedate is null THEN doc_creationdate ELSE doc_updatedate END) >= @importFromDate)";
        private const string ClauseDateTo = " AND ((CASE WHEN doc_updatedate is null THEN doc_creationdate ELSE doc_updatedate END) <= @importToDate)";

        #endregion
        #endregion

        #region Methods
        /// <summary>
        /// Reads the page of up to 100 documents starting at row startIndex, counted from 1 as
        /// ROW_NUMBER counts. For example, startIndex 1 gives rows 1 to 100 and startIndex 101
        /// gives rows 101 to 200, so consecutive pages start 100 apart. Failures never reach the
        /// caller: a bad row is logged and skipped, and a failed query is logged and returns the
        /// rows read so far, possibly none.
        /// </summary>
        public static List<Document> GetSourceDocuments(SqlConnection sqlConnection, string rootPath, int startIndex, string ImportFromDate, string ImportToDate, MirovelConfig mirovelConfig)
        {
            LogManager.Debug(string.Format("Start GetSourceDocuments for documents from: {0} to {1} having root path {2}", startIndex,startIndex+99, rootPath), typeof(DbAccessMirovel));
            List<Document> rowsDocument = new List<Document>();
            try
            {
                using (SqlCommand sqlCmd = new SqlCommand(QueryGetSourceDocuments(ImportFromDate, ImportToDate, mirovelConfig), sqlConnection))
                {
                    sqlCmd.CommandTimeout = mirovelConfig.DbConfig.CommandTimeout;
                    sqlCmd.Parameters.Add(new SqlParameter("@rootPath", System.Data.SqlDbType.NVarChar) { Value = rootPath });
                    sqlCmd.Parameters.Add(new SqlParameter("@startIndex", System.Data.SqlDbType.Int) { Value = startIndex });
                    // The window starts at startIndex and ends at startIndex + 99, 100 rows, the same
                    // range that the debug messages report.
                    sqlCmd.Parameters.Add(new SqlParameter("@lastIndex", System.Data.SqlDbType.Int) { Value = startIndex + 99 });

                    // Must receive the same two date strings as the query builder above. Both
                    // decide which clause and which parameters apply from whether each string is
                    // empty.
                    AddCommandDateParameters(sqlCmd, ImportFromDate, ImportToDate);

                    using (SqlDataReader rdr = sqlCmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            try
                            {
                                // Path.Combine is used here, so a rooted doc_path replaces the
                                // root entirely. Null columns become empty strings through
                                // Convert.ToString.
                                rowsDocument.Add(new Document()
                                {
                                    IdSource = Convert.ToString(rdr["doc_docid"]),
                                    Path = Path.Combine(Convert.ToString(rdr["doc_root"]), Convert.ToString(rdr["doc_path"])),
                                    Extension = Convert.ToString(rdr["doc_ext"]),
                                    Name = Convert.ToString(rdr["doc_name"]),
                                    CreationDate = Convert.ToString(rdr["doc_creationdate"]),
                                    ModificationDate = Convert.ToString(rdr["doc_updatedate"]),
                                });
                            }
                            catch (Exception exRow)
                            {
                                LogManager.Error(string.Format("Error reading SQL query to get documents for root path {0} from index {1}", rootPath, startIndex), typeof(DbAccessMirovel), exRow);
                            }
                        }
                    }
                }
                LogManager.Debug(string.Format("End GetSourceDocuments for documents from: {0} to {1} having root path {2}", startIndex, startIndex+99, rootPath), typeof(DbAccessMirovel));
            }
            catch (Exception ex)
            {
                LogManager.Error(string.Format("Error getting documents for root path {0} from index {1}", rootPath, startIndex), typeof(DbAccessMirovel), ex);
            }
            return rowsDocument;
        }

        /// <summary>
        /// Replaces {FILTERDOCPATH} with an OR of LIKE tests, one per configured path, doubling
        /// single quotes so a quote stays inside the literal. A StartWith of exactly "true" appends
        /// %, making a prefix match; any other value matches the whole path. Example: A/B with
        /// StartWith true and C'D without give AND ( doc_path LIKE 'A/B%' OR doc_path LIKE 'C''D'
        /// ). An empty list removes the placeholder, leaving no path filter.
        /// </summary>
        private static string QueryFilterDocPath(List<MirovelConfig.DocPath> docPaths, string query)
        {
            string queryToReturn = query;
            string docPathPart = string.Empty;

            foreach (MirovelConfig.DocPath docPath in docPaths)
            {
                if (!string.IsNullOrEmpty(docPathPart))
                {
                    // Each term begins and ends with a space, so the bare OR still lands between
                    // spaces.
                    docPathPart += "OR";
                }
                docPathPart += string.Format(" doc_path LIKE '{0}{1}' ", docPath.Value?.Replace("'", "''"), (docPath.StartWith == "true" ? "%" : string.Empty));
            }
            if (!string.IsNullOrEmpty(docPathPart))
            {
                docPathPart = string.Format(" AND ({0}) ", docPathPart);
            }
            queryToReturn = queryToReturn.Replace("{FILTERDOCPATH}", docPathPart);
            return queryToReturn;
        }

        /// <summary>
        /// The date clause is chosen from the arguments, not from mirovelConfig, whose dates
        /// appear only in the first log line.
        /// </summary>
        private static string QueryGetSourceDocuments(string ImportFromDate, string ImportToDate, MirovelConfig mirovelConfig)
        {
            LogManager.Debug(string.Format("Start composing query QueryGetSourceDocuments according to configuration : importFromDate => {0}  importToDate => {1}", mirovelConfig.ImportFromDate, mirovelConfig.ImportToDate), typeof(DbAccessMirovel));

            string queryToReturn = string.Empty;
            try
            {
                // The path filter must go in first, because string.Format throws a FormatException
                // on the non-numeric {FILTERDOCPATH} placeholder.
                queryToReturn = QueryFilterDocPath(mirovelConfig.DocPaths, selectMirovelSourceDocuments);
               
                // These branches mirror AddCommandDateParameters, so the SQL only names date
                // parameters the command will carry. With both strings empty, {0} is simply
                // removed.
                if (!string.IsNullOrEmpty(ImportFromDate) && !string.IsNullOrEmpty(ImportToDate))
                {
                    queryToReturn = string.Format(queryToReturn, ClauseDateFromTo);
                }
                else if (!string.IsNullOrEmpty(ImportFromDate))
                {
                    queryToReturn = string.Format(queryToReturn, ClauseDateFrom);
                }
                else if (!string.IsNullOrEmpty(ImportToDate))
                {
                    queryToReturn = string.Format(queryToReturn, ClauseDateTo);
                }
                else
                {
                    queryToReturn = string.Format(queryToReturn, string.Empty);
                }
                LogManager.Debug(string.Format("End composing query QueryGetSourceDocuments according to configuration : importFromDate => {0}  importToDate => {1}", ImportFromDate, ImportToDate), typeof(DbAccessMirovel));
            }
            catch (Exception ex)
            {
                // On failure the error is logged and the empty string is returned. The caller's
                // command then fails when it executes and is handled by that caller's own catch.
                LogManager.Error(string.Format("Error while composing query QueryGetSourceDocuments according to configuration : importFromDate => {0}  importToDate => {1}", ImportFromDate, ImportToDate), typeof(DbAccessMirovel), ex);
            }

            return queryToReturn;
        }

        /// <summary>
        /// Returns one entry per requested metadata, in the order of metadatasDocument, even when
        /// the database holds no value for it. The requested names are fetched in a single query.
        /// There is no try block here, so database errors reach the caller.
        /// </summary>
        public static List<DocumentMetadata> GetDocumentMetadatas(SqlConnection sqlConnection, string docid, List<Metadata> metadatasDocument, int timeout, Document document)
        {
            List<DocumentMetadata> rowsDocumentMetadata = new List<DocumentMetadata>();

            string metadataIds = String.Join("','", metadatasDocument.Select(x => x.IdDMS));
            LogManager.Debug(string.Format("Start GetDocumentMetadatas for document with idSource: {0}, metadatas to extract: {1}", docid, metadataIds), typeof(DbAccessMirovel));
            List<string[]> setDocumentMetadata = new List<string[]>();
            // Builds the IN list as text: names joined by ',' with quotes doubled, and wrapped by
            // the quotes added below. Names a, b and O'K give in ('a','b','O''K'). An empty list
            // gives in (''), which matches only an empty name.
            string metadataIdsClause = String.Join("','", metadatasDocument.Select(x => x.IdDMS?.Replace("'", "''")));
            using (SqlCommand sqlCmd = new SqlCommand(string.Concat(selectMirovelMetadata, "AND [var_name] in ('", metadataIdsClause, "')"), sqlConnection))
            {
                sqlCmd.CommandTimeout = timeout;
               
                SqlParameter sqlParamDocId = new SqlParameter("@var_docid", System.Data.SqlDbType.NVarChar);
                sqlParamDocId.Value = docid;
                sqlCmd.Parameters.Add(sqlParamDocId);

                using (SqlDataReader rdr = sqlCmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        // Each row is kept as [name, text, number, date]. The loop below picks one
                        // of these indexes by metadata type.
                        setDocumentMetadata.Add(new string[] { Convert.ToString(rdr["MetadataId"]), Convert.ToString(rdr["MetadataValue"]), Convert.ToString(rdr["MetadataValueNum"]), Convert.ToString(rdr["MetadataValueDate"]) });
                    }
                }
            }
            foreach (Metadata meta in metadatasDocument)
            {
                string value = string.Empty;

                // Both document dates come from the Document passed in and are cut to yyyy-MM-dd,
                // so a date with a time of day keeps only its day part. A date string that does
                // not parse leaves the value empty.
                if (meta.IdDMS.ToUpper() == MirovelCreationDate)
                {
                    if (DateTime.TryParse(document.CreationDate, out DateTime creationDate))
                        value = creationDate.ToString("yyyy-MM-dd");
                }
                else if (meta.IdDMS.ToUpper() == MirovelModificationDate)
                {
                    if (DateTime.TryParse(document.ModificationDate, out DateTime modifDate))
                        value = modifDate.ToString("yyyy-MM-dd");
                }
                else if (meta.MetadataSettings?.Type == MetadataTypeEnum.Number)
                {
                    // Lookups compare names with C# ==, which is case-sensitive, and take the
                    // first matching row. When no row matches, FirstOrDefault yields null rather
                    // than an empty string.
                    value = setDocumentMetadata.Where(x => x[0] == meta.IdDMS).Select(x => x[2]).FirstOrDefault();
                }
                else if (meta.MetadataSettings?.Type == MetadataTypeEnum.DateTime)
                {
                    // DateTime metadata take the style 121 text of var_date as returned, with no
                    // further formatting.
                    value = setDocumentMetadata.Where(x => x[0] == meta.IdDMS).Select(x => x[3]).FirstOrDefault();
                }
                else
                {
                    // Every other type, and any metadata with no settings, reads the text column
                    // var_value.
                    value = setDocumentMetadata.Where(x => x[0] == meta.IdDMS).Select(x => x[1]).FirstOrDefault();
                }

                // MetaType is the numeric value of the settings' type, or 0 when the metadata has
                // no settings.
                rowsDocumentMetadata.Add(new DocumentMetadata() { MetaId = meta.Id, MetaValue = value, MetaType = (int)(meta.MetadataSettings?.Type ?? 0) });
            }

            LogManager.Debug(string.Format("End GetDocumentMetadatas for document with idSource: {0}", docid), typeof(DbAccessMirovel));
            return rowsDocumentMetadata;
        }

        /// <summary>
        /// Returns the versions attached to docParentId, each numbered by its position in
        /// doc_version order. With a non-empty documentModificationDate, only versions whose
        /// effective date is at or after it are kept, so a filtered list can start at number 3
        /// rather than 1. Any failure is rethrown, wrapped with the parent id.
        /// </summary>
        public static List<Document> GetDocumentVersions(SqlConnection sqlConnection, string docParentId, string documentModificationDate, int timeout)
        {
            List<Document> listDocVersions = new List<Document>();
            try
            {
                LogManager.Debug(string.Format("Start GeDocumentVersions for document with idSource {0}", docParentId), typeof(DbAccessMirovel));
                using (SqlCommand sqlCmd = new SqlCommand())
                {
                    sqlCmd.Connection = sqlConnection;
                    if (!string.IsNullOrEmpty(documentModificationDate))
                    {
                        // The clause is appended after the outer WHERE and begins with AND, so it
                        // joins the docVersion condition. It tests the raw date columns of
                        // QueryResult.
                        sqlCmd.CommandText = selectMirovelDocumentVersions + ClauseDateFrom;
                        sqlCmd.Parameters.Add(new SqlParameter("@importFromDate", System.Data.SqlDbType.DateTime) { Value = documentModificationDate });
                    }
                    else
                    {
                        sqlCmd.CommandText = selectMirovelDocumentVersions;
                    }
                    
                    sqlCmd.CommandTimeout = timeout;
                    sqlCmd.Parameters.Add(new SqlParameter("@Doc_VerParentId", System.Data.SqlDbType.NVarChar) { Value = docParentId });

                    using (SqlDataReader rdr = sqlCmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            Document docVersion = new Document
                            {
                                IdSource = Convert.ToString(rdr["doc_docid"]),
                                Path = Path.Combine(Convert.ToString(rdr["doc_root"]), Convert.ToString(rdr["doc_path"])),
                                Extension = Convert.ToString(rdr["doc_ext"]), 
                                Name = Convert.ToString(rdr["doc_name"]), 
                                CreationDate = Convert.ToString(rdr["doc_creationdate"]), 
                                ModificationDate = Convert.ToString(rdr["doc_updatedate"]), 
                                Version = int.Parse(Convert.ToString(rdr["docVersion"]))
                            };
                            listDocVersions.Add(docVersion);
                        }
                    }
                }
                LogManager.Debug(string.Format("End GeDocumentVersions for document with idSource {0} => {1} versions found", docParentId, listDocVersions.Count), typeof(DbAccessMirovel));
            }
            catch (Exception ex)
            {
                throw new Exception("Error getting versions for document " + docParentId, ex);
            }
            return listDocVersions;
        }

        /// <summary>
        /// Returns the comments of one document as lines shaped like [date] user : text, in the
        /// order of the Comment elements. With no doc_comment row the list is empty. Errors are
        /// logged and rethrown unchanged.
        /// </summary>
        public static List<string> GetDocumentComments(SqlConnection sqlConnection, string docId, int timeout)
        {
            List<string> cmts = new List<string>();
            try
            {
                LogManager.Debug(string.Format("Start GetDocumentComments for document with idSource {0}", docId), typeof(DbAccessMirovel));
                using (SqlCommand sqlCmd = new SqlCommand(selectDocumentComments, sqlConnection))
                {
                    sqlCmd.Parameters.Add(new SqlParameter("@docId", System.Data.SqlDbType.NVarChar) { Value = docId });
                    sqlCmd.CommandTimeout = timeout;

                    using (SqlDataReader rdr = sqlCmd.ExecuteReader())
                    {
                        if (rdr.Read())
                        {
                            using (StringReader strReader = new StringReader(Convert.ToString(rdr["com_info"])))
                            {
                                // The serializer maps the XML through the Comments, CommentList
                                // and Comment classes below. The is pattern skips the loop when
                                // the result is not a Comments object.
                                XmlSerializer serializer = new XmlSerializer(typeof(Comments));
                                if (serializer.Deserialize(strReader) is Comments cmt)
                                {
                                    foreach (Comment comment in cmt.CommentList.Comment)
                                    {
                                        // A null entry still yields a line, with every part empty.
                                        cmts.Add($"[{comment?.Date}] {comment?.User} : {comment?.Value}");
                                    }
                                }
                            }

                        }
                    }
                }
                LogManager.Debug(string.Format("End GetDocumentComments for document with idSource {0}", docId), typeof(DbAccessMirovel));
            }
            catch (Exception ex)
            {
                LogManager.Error(string.Format("Error getting DocumentComments for idSource {0}", docId), typeof(DbAccessMirovel), ex);
                throw;
            }

            return cmts;
        }

        /// <summary>
        /// Counts the documents of one root that the paging query would return for the same dates
        /// and path filter. The result starts at -1 and stays there if the scalar is null or is not
        /// an integer. Unlike the paging method, errors are logged and rethrown, wrapped with a
        /// resource message naming the root.
        /// </summary>
        public static int GetNbDocumentsByRootPath(string rootPath, string ImportFromDate, string ImportToDate, MirovelConfig mirovelConfig, SqlConnection sqlConnection, int CommandTimeout)
        {
            int nbDocuments = -1;
            try
            {
                LogManager.Debug(string.Format("Start GetNbDocumentsByRootPath for rootPath: {0}", rootPath), typeof(DbAccessMirovel));
                using (SqlCommand sqlCmd = new SqlCommand(QueryGetNbDocumentsByRootPath(ImportFromDate, ImportToDate, mirovelConfig), sqlConnection))
                {
                    sqlCmd.CommandTimeout = CommandTimeout;
                    sqlCmd.Parameters.Add(new SqlParameter("@rootPath", System.Data.SqlDbType.NVarChar) { Value = rootPath });

                    AddCommandDateParameters(sqlCmd, ImportFromDate, ImportToDate);

                    object nb = sqlCmd.ExecuteScalar();
                    if (nb != null)
                        int.TryParse(nb.ToString(), out nbDocuments);
                }
                LogManager.Debug(string.Format("End GetNbDocumentsByRootPath for rootPath: {0} => Number of documents = {1}", rootPath, nbDocuments), typeof(DbAccessMirovel));
            }
            catch (Exception ex)
            {
                LogManager.Error("Error getting number of documents for root path " + rootPath, typeof(DbAccessMirovel), ex);
                throw new Exception(string.Format(Resource.DataImporter_GetNbDocumentsByRootPathError, rootPath), ex);
            }
            return nbDocuments;
        }

        /// <summary>
        /// Builds the count text the same way as QueryGetSourceDocuments, choosing the clause from
        /// its arguments. The count therefore matches the pages for the same dates.
        /// </summary>
        private static string QueryGetNbDocumentsByRootPath(string ImportFromDate, string ImportToDate, MirovelConfig mirovelConfig)
        {
            LogManager.Debug(string.Format("Start composing query QueryGetNbDocumentsByRootPath according to configuration : importFromDate => {0}  importToDate => {1}", mirovelConfig.ImportFromDate, mirovelConfig.ImportToDate), typeof(DbAccessMirovel));

            string queryToReturn = string.Empty;
            try
            {
                queryToReturn = QueryFilterDocPath(mirovelConfig.DocPaths, selectCountDocumentsByPath);

                if (!string.IsNullOrEmpty(ImportFromDate) && !string.IsNullOrEmpty(ImportToDate))
                {
                    queryToReturn = string.Format(queryToReturn, ClauseDateFromTo);
                }
                else if (!string.IsNullOrEmpty(ImportFromDate))
                {
                    queryToReturn = string.Format(queryToReturn, ClauseDateFrom);
                }
                else if (!string.IsNullOrEmpty(ImportToDate))
                {
                    queryToReturn = string.Format(queryToReturn, ClauseDateTo);
                }
                else
                {
                    queryToReturn = string.Format(queryToReturn, string.Empty);
                }

                LogManager.Debug(string.Format("End composing query QueryGetNbDocumentsByRootPath according to configuration : importFromDate => {0}  importToDate => {1}", ImportFromDate, ImportToDate), typeof(DbAccessMirovel));
            }
            catch (Exception ex)
            {
                LogManager.Error(string.Format("Error while composing query QueryGetNbDocumentsByRootPath according to configuration : importFromDate => {0}  importToDate => {1}", ImportFromDate, ImportToDate), typeof(DbAccessMirovel), ex);
            }

            return queryToReturn;
        }

        /// <summary>
        /// Settles each root's date range, counts its documents, and returns the same RootPath
        /// objects, changed in place and in input order. The to date is always replaced by
        /// importToDate. One failed count stops the whole loop. The rethrown exception carries only
        /// a resource message, so the cause is found in the log.
        /// </summary>
        public static List<RootPath> GetNbDocumentsToExtract(List<RootPath> rootPaths, string importFromDate, string importToDate, MirovelConfig mirovelConfig, SqlConnection sqlConnection, DbConfig diDbConfig, bool restartImport, int timeout)
        {
            List<RootPath> rootPathsToReturn = new List<RootPath>();

            try
            {
                // An empty or unparsable date leaves its flag false, which the test below treats
                // as an open bound.
                bool parsedImportFromDate = DateTime.TryParse(importFromDate, out DateTime importFromDateValue);
                bool parsedImportToDate = DateTime.TryParse(importToDate, out DateTime importToDateValue);

                foreach (RootPath rootPath in rootPaths)
                {
                    // The stored from date is saved before being overwritten, because the test
                    // below may restore it.
                    string temporaryImportFromDate = rootPath.ImportFromDate;
                    rootPath.ImportFromDate = importFromDate;
                    if (!restartImport)
                    {
                        // The root's previous from date is kept in two cases: when no new dates
                        // are given, or when it parses and lies inside the new range: after the new
                        // from date and before the new to date, each bound checked when it is given.
                        // For example, with a previous date of 2020-06-01 and a new from date of
                        // 2020-01-01, the root keeps 2020-06-01. restartImport skips this check, so
                        // the new from date always applies.
                        if ((string.IsNullOrEmpty(importFromDate) && string.IsNullOrEmpty(importToDate)) || (DateTime.TryParse(temporaryImportFromDate, out DateTime valPreviousFromDate) && ((!parsedImportFromDate || importFromDateValue < valPreviousFromDate) && (!parsedImportToDate || valPreviousFromDate < importToDateValue))))
                        {
                            rootPath.ImportFromDate = temporaryImportFromDate;
                        }
                    }

                    rootPath.ImportToDate = importToDate;
                    // The count uses the dates just settled, so it reflects the range this root
                    // will be read with.
                    rootPath.NbDocuments = GetNbDocumentsByRootPath(rootPath.Path, rootPath.ImportFromDate, rootPath.ImportToDate, mirovelConfig, sqlConnection, timeout);
                    rootPathsToReturn.Add(rootPath);
                }
            }
            catch (Exception ex)
            {
                LogManager.Error("Error getting number of documents to extract", typeof(DbAccessMirovel), ex);
                throw new Exception(Resource.DataImporter_GetNbDocumentsToExtractError);
            }

            return rootPathsToReturn;
        }

        /// <summary>
        /// Builds a count across several roots: inClause fills IN ({0}) and the date clause goes
        /// into {1}. Unlike the per-root builder, the date clause here is chosen from
        /// mirovelConfig's dates.
        /// </summary>
        private static string QueryGetNbDocumentsToExtract(MirovelConfig mirovelConfig, string inClause)
        {
            LogManager.Debug(string.Format("Start composing query QueryGetNbDocumentsToExtract according to configuration : importFromDate => {0}  importToDate => {1}", mirovelConfig.ImportFromDate, mirovelConfig.ImportToDate), typeof(DbAccessMirovel));

            string queryToReturn = string.Empty;
            try
            {
                queryToReturn = QueryFilterDocPath(mirovelConfig.DocPaths, selectCountDocuments);
                // The clause is chosen from mirovelConfig's dates, so the parameters added for
                // this text must come from those same dates.
                if (!string.IsNullOrEmpty(mirovelConfig.ImportFromDate) && !string.IsNullOrEmpty(mirovelConfig.ImportToDate))
                {
                    // inClause is inserted as given, so it must already hold quoted and escaped
                    // root values.
                    queryToReturn = string.Format(queryToReturn, inClause, ClauseDateFromTo);
                }
                else if (!string.IsNullOrEmpty(mirovelConfig.ImportFromDate))
                {
                    queryToReturn = string.Format(queryToReturn, inClause, ClauseDateFrom);
                }
                else if (!string.IsNullOrEmpty(mirovelConfig.ImportToDate))
                {
                    queryToReturn = string.Format(queryToReturn, inClause, ClauseDateTo);
                }
                else
                {
                    queryToReturn = string.Format(queryToReturn, inClause, string.Empty);
                }

                LogManager.Debug(string.Format("End composing query QueryGetNbDocumentsToExtract according to configuration : importFromDate => {0}  importToDate => {1}", mirovelConfig.ImportFromDate, mirovelConfig.ImportToDate), typeof(DbAccessMirovel));
            }
            catch (Exception ex)
            {
                LogManager.Error(string.Format("Error while composing query QueryGetNbDocumentsToExtract according to configuration : importFromDate => {0}  importToDate => {1}", mirovelConfig.ImportFromDate, mirovelConfig.ImportToDate), typeof(DbAccessMirovel), ex);
            }

            return queryToReturn;
        }

        /// <summary>
        /// Adds each date parameter only for a non-empty string, the same test the query builders
        /// use to pick a clause. Values stay strings typed as DateTime and are converted when the
        /// command executes. A string that does not convert therefore fails there, not inside this
        /// try.
        /// </summary>
        private static void AddCommandDateParameters(SqlCommand cmd, string importFromDate, string importToDate)
        {
            try
            {
                LogManager.Debug(string.Format("Start AddCommandDateParameters : importFromDate => {0} importToDate => {1} ", importFromDate, importToDate), typeof(DbAccessMirovel));

                if (!string.IsNullOrEmpty(importFromDate))
                {
                    cmd.Parameters.Add(new SqlParameter("@importFromDate", System.Data.SqlDbType.DateTime) { Value = importFromDate });
                }
                if (!string.IsNullOrEmpty(importToDate))
                {
                    cmd.Parameters.Add(new SqlParameter("@importToDate", System.Data.SqlDbType.DateTime) { Value = importToDate });
                }

                LogManager.Debug(string.Format("End AddCommandDateParameters : importFromDate => {0} importToDate => {1} ", importFromDate, importToDate), typeof(DbAccessMirovel));

            }
            catch (Exception ex)
            {
                LogManager.Error("Error AddCommandDateParameters to sqlCommand", typeof(DbAccessMirovel), ex);
            }
        }
        #endregion
    }

    /// <summary>
    /// Maps the com_info XML: a Comments root holding one CommentList.
    /// </summary>
    [XmlRoot(ElementName = "Comments")]
    public class Comments
    {
        [XmlElement(ElementName = "CommentList")]
        public CommentList CommentList { get; set; }
    }

    [XmlRoot(ElementName = "CommentList")]
    public class CommentList
    {
        /// <summary>
        /// Because XmlElement is on the list, each Comment element sits directly inside CommentList
        /// with no extra wrapper.
        /// </summary>
        [XmlElement(ElementName = "Comment")]
        public List<Comment> Comment { get; set; }
    }

    /// <summary>
    /// Date, User and Value stay plain strings, so the date is shown exactly as written in the XML.
    /// </summary>
    [XmlRoot(ElementName = "Comment")]
    public class Comment
    {
        [XmlElement(ElementName = "Date")]
        public string Date { get; set; }
        [XmlElement(ElementName = "User")]
        public string User { get; set; }
        [XmlElement(ElementName = "Value")]
        public string Value { get; set; }
    }

}
