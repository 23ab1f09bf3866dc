/*
 * All reads and writes of the staging MariaDB database go through this class, with values always
 * bound as parameters. Configuration methods open and dispose their own connection on DIConfig's
 * database. The other methods run on a connection the caller passes in, which must already be
 * open. Insert returns the new row's id, and callers need that id for child rows such as document
 * metadata, comments and errors.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using DICommon;
using DataImporterDAO.DIEnum;
using Newtonsoft.Json;

namespace DataImporterDAO
{
    /// <summary>
    /// Every query of the staging database (MariaDB), values as parameters; the schema is
    /// Settings/staging-schema.sql. The ADO types are fully qualified: the method names hide them.
    /// </summary>
    public static class DbAccess
    {
        /// <summary>
        /// Dates read back from the database become invariant-culture strings with millisecond
        /// precision in this format.
        /// </summary>
        private const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";

        /// <summary>The configuration types that an import can store.</summary>
        private static readonly Type[] ConfigurationTypes = { typeof(GenericConfig), typeof(MirovelConfig), typeof(FolderToQueueConfig) };

        #region Connections
        /// <param name="useCommandTimeout">true: commands of this connection wait DbConfig.CommandTimeout seconds, else the driver's default</param>
        public static MySql.Data.MySqlClient.MySqlConnection MySqlConnection(DbConfig dbConfig, bool useCommandTimeout = false)
        {
            // The Port value is cast to uint; TLS is off and utf8mb4 is the character set, so
            // values outside the basic multilingual plane pass through.
            var builder = new MySql.Data.MySqlClient.MySqlConnectionStringBuilder
            {
                Server = dbConfig.Server,
                Port = (uint)dbConfig.Port,
                Database = dbConfig.Database,
                UserID = dbConfig.User,
                Password = dbConfig.Password,
                SslMode = MySql.Data.MySqlClient.MySqlSslMode.None,
                CharacterSet = "utf8mb4"
            };
            // Without the flag, commands keep the driver's default timeout and
            // DbConfig.CommandTimeout is ignored.
            if (useCommandTimeout)
            {
                builder.DefaultCommandTimeout = (uint)dbConfig.CommandTimeout;
            }
            return new MySql.Data.MySqlClient.MySqlConnection(builder.ConnectionString);
        }

        public static System.Data.SqlClient.SqlConnection SqlConnection(DbConfig dbConfig)
        {
            // The Mirovel comments are repaired through code page 1252, which .NET only has once
            // this provider is registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // A positive Port is appended after a comma, so server "db" with Port 1433 gives
            // DataSource "db,1433"; Port 0 leaves the server name alone and the default port
            // applies.
            var builder = new System.Data.SqlClient.SqlConnectionStringBuilder
            {
                DataSource = dbConfig.Port > 0 ? dbConfig.Server + "," + dbConfig.Port : dbConfig.Server,
                InitialCatalog = dbConfig.Database,
                UserID = dbConfig.User,
                Password = dbConfig.Password,
                Encrypt = false
            };
            return new System.Data.SqlClient.SqlConnection(builder.ConnectionString);
        }

        /// <summary>
        /// Opening is skipped when the connection is already open, so callers may call this on a
        /// shared connection more than once.
        /// </summary>
        public static void OpenConnection(DbConnection connection)
        {
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }
        }

        /// <summary>
        /// Accepts null and already-closed connections, so it can run in cleanup paths without
        /// checks.
        /// </summary>
        public static void CloseConnection(DbConnection connection)
        {
            if (connection != null && connection.State != ConnectionState.Closed)
            {
                connection.Close();
            }
        }
        #endregion

        #region Configurations
        /// <summary>
        /// Stores the configuration of an import (JSON), replacing the one it had.
        /// </summary>
        public static void InsertConfiguration(int importID, object config)
        {
            // On a duplicate key the existing row's type and JSON are replaced. config_type is the
            // runtime class name, for example MirovelConfig, which GetConfigurationByImportID
            // later matches against ConfigurationTypes.
            Execute("INSERT INTO configuration (import_id, config_type, serialized_config) VALUES (@importID, @type, @config) " +
                "ON DUPLICATE KEY UPDATE config_type = @type, serialized_config = @config",
                ("@importID", importID), ("@type", config.GetType().Name), ("@config", JsonConvert.SerializeObject(config)));
        }

        public static void UpdateConfiguration(int configID, object config)
        {
            // Targets the row by its own id, not by import; when no row has that id nothing
            // changes and no error is raised.
            Execute("UPDATE configuration SET config_type = @type, serialized_config = @config WHERE id = @id",
                ("@id", configID), ("@type", config.GetType().Name), ("@config", JsonConvert.SerializeObject(config)));
        }

        /// <summary>
        /// The import's configuration, deserialized as the type it was stored with; null when none.
        /// </summary>
        public static Configuration GetConfigurationByImportID(int importID)
        {
            using (var connection = MySqlConnection(DIConfig.DIConfigInstance.DbConfig))
            {
                OpenConnection(connection);
                using (var reader = Command(connection, "SELECT id, config_type, serialized_config FROM configuration WHERE import_id = @importID",
                    ("@importID", importID)).ExecuteReader())
                {
                    // Only the first row is read; an import with no stored configuration yields
                    // null.
                    if (!reader.Read())
                    {
                        return null;
                    }
                    // The lookup matches the simple class name. A name outside ConfigurationTypes
                    // still returns a Configuration with its ConfigID, but SerializedConfig is
                    // null.
                    Type type = Array.Find(ConfigurationTypes, t => t.Name == reader.GetString(1));
                    return new Configuration
                    {
                        ConfigID = reader.GetInt32(0),
                        SerializedConfig = type == null ? null : JsonConvert.DeserializeObject(reader.GetString(2), type)
                    };
                }
            }
        }
        #endregion

        #region Filing categories and metadata
        public static int InsertFilingCategory(string label, int importID, MySql.Data.MySqlClient.MySqlConnection connection)
        {
            // The label is stored in id_dms, and the generated id is what mapping rows and
            // metadata refer to.
            return Insert(connection, "INSERT INTO filing_category (import_id, id_dms) VALUES (@importID, @label)",
                ("@importID", importID), ("@label", label));
        }

        public static void InsertMappingFilingCategory(int idSource, int idPortal, MySql.Data.MySqlClient.MySqlConnection connection)
        {
            Command(connection, "INSERT INTO mapping_filing_category (id_source, id_portal) VALUES (@idSource, @idPortal)",
                ("@idSource", idSource), ("@idPortal", idPortal)).ExecuteNonQuery();
        }

        public static List<MappingFilingCategory> GetMappingFilingCategory(int importID, MySql.Data.MySqlClient.MySqlConnection connection)
        {
            // Filtering is on the portal category's import, and rows come back in mapping
            // insertion order.
            return Read(Command(connection,
                "SELECT m.id_source, m.id_portal, p.id_dms FROM mapping_filing_category m " +
                "JOIN filing_category p ON p.id = m.id_portal WHERE p.import_id = @importID ORDER BY m.id",
                ("@importID", importID)),
                r => new MappingFilingCategory { IdSource = r.GetInt32(0), IdPortal = r.GetInt32(1), FilingCategoryPortal = r.GetString(2) });
        }

        /// <summary>
        /// The import's source filing categories: those mapped to a portal one.
        /// </summary>
        public static List<FilingCategory> GetFilingCategories(int importID, MySql.Data.MySqlClient.MySqlConnection connection)
        {
            // DISTINCT keeps a source category mapped to several portal categories to one row;
            // categories with no mapping are left out by the join.
            return Read(Command(connection,
                "SELECT DISTINCT s.id, s.id_dms FROM filing_category s JOIN mapping_filing_category m ON m.id_source = s.id " +
                "WHERE s.import_id = @importID ORDER BY s.id",
                ("@importID", importID)),
                r => new FilingCategory { Id = r.GetInt32(0), IdDMS = r.GetString(1) });
        }

        /// <summary>
        /// The source filing category of a generic or folder-to-queue import; null when none.
        /// </summary>
        public static FilingCategory GetsourceFilingCategory(int importID, MySql.Data.MySqlClient.MySqlConnection connection)
        {
            // With several mapped source categories, the one with the lowest id is chosen.
            List<FilingCategory> filingCategories = GetFilingCategories(importID, connection);
            return filingCategories.Count == 0 ? null : filingCategories[0];
        }

        /// <param name="metadataSettings">the metadata's settings as JSON (DateFormat, GroupNumeric, DecimalSeparator); "" or null for none</param>
        public static int InsertMetadata(string idDMS, string idFilingCategory, bool? isMandatory, string metadataSettings, int importID,
            MySql.Data.MySqlClient.MySqlConnection connection, MetadataTypeEnum? metadataType = null)
        {
            // idFilingCategory must parse as an int, or int.Parse throws before the insert. An
            // empty settings string and a null type are both stored as NULL.
            return Insert(connection,
                "INSERT INTO metadata (import_id, id_filing_category, id_dms, is_mandatory, settings, metadata_type) " +
                "VALUES (@importID, @idFilingCategory, @idDMS, @isMandatory, @settings, @type)",
                ("@importID", importID), ("@idFilingCategory", int.Parse(idFilingCategory)), ("@idDMS", idDMS),
                ("@isMandatory", isMandatory), ("@settings", string.IsNullOrEmpty(metadataSettings) ? null : metadataSettings),
                ("@type", (int?)metadataType));
        }

        public static void InsertMappingMetadata(int idMetadataPortal, int idMetadataSource, MySql.Data.MySqlClient.MySqlConnection connection)
        {
            Command(connection, "INSERT INTO mapping_metadata (id_metadata_portal, id_metadata_source) VALUES (@idPortal, @idSource)",
                ("@idPortal", idMetadataPortal), ("@idSource", idMetadataSource)).ExecuteNonQuery();
        }

        public static List<Metadata> GetAllMetadatas(int importID, MySql.Data.MySqlClient.MySqlConnection connection)
        {
            // Both id_dms and MetadataXPath come from the same column, so a generic import's
            // metadata label doubles as the XPath read from the source files.
            return Read(Command(connection,
                "SELECT id, id_filing_category, id_dms, is_mandatory, settings, metadata_type FROM metadata WHERE import_id = @importID ORDER BY id",
                ("@importID", importID)),
                r =>
                {
                    // A NULL settings column gives default settings instead of null, so the Type
                    // assignment below always has an object.
                    MetadataSettings settings = r.IsDBNull(4) ? new MetadataSettings() : JsonConvert.DeserializeObject<MetadataSettings>(r.GetString(4));
                    // A NULL type becomes 0, which is outside MetadataTypeEnum and is treated as
                    // plain text per the enum's own comment.
                    settings.Type = r.IsDBNull(5) ? default(MetadataTypeEnum) : (MetadataTypeEnum)r.GetInt32(5);
                    return new Metadata
                    {
                        Id = r.GetInt32(0),
                        FilingCategoryId = r.GetInt32(1),
                        IdDMS = r.GetString(2),
                        MetadataXPath = r.GetString(2),
                        IsMandatory = !r.IsDBNull(3) && r.GetBoolean(3),
                        MetadataSettings = settings
                    };
                });
        }
        #endregion

        #region Documents
        public static int InsertDocument(Document document, int importID, MySql.Data.MySqlClient.MySqlConnection connection)
        {
            // Empty date strings become NULL, and an empty filing category is stored as NULL
            // rather than parsed. The returned id is the document's key for its metadata, comments
            // and errors.
            return Insert(connection,
                "INSERT INTO document (import_id, id_source, name, extension, path, id_filing_category, creation_date, modification_date, " +
                "import_date, import_status, parent_id, version) VALUES (@importID, @idSource, @name, @extension, @path, @idFilingCategory, " +
                "@creationDate, @modificationDate, @importDate, @importStatus, @parentId, @version)",
                ("@importID", importID), ("@idSource", document.IdSource), ("@name", document.Name), ("@extension", document.Extension),
                ("@path", document.Path), ("@idFilingCategory", string.IsNullOrEmpty(document.IdFilingCategory) ? null : (int?)int.Parse(document.IdFilingCategory)),
                ("@creationDate", NullIfEmpty(document.CreationDate)), ("@modificationDate", NullIfEmpty(document.ModificationDate)),
                ("@importDate", NullIfEmpty(document.ImportDate)), ("@importStatus", document.ImportStatus),
                ("@parentId", document.ParentId), ("@version", document.Version));
        }

        public static void InsertDocumentMetadatas(Document document, int idMetadata, string value, MySql.Data.MySqlClient.MySqlConnection connection)
        {
            // Uses document.Id, so the document must already have been inserted and its returned
            // id assigned.
            Command(connection, "INSERT INTO document_metadata (id_document, id_metadata, value) VALUES (@idDocument, @idMetadata, @value)",
                ("@idDocument", document.Id), ("@idMetadata", idMetadata), ("@value", value)).ExecuteNonQuery();
        }

        /// <summary>
        /// The staged document (not one of its versions or copies, which carry the same IdSource); null when none.
        /// </summary>
        public static Document GetDocumentbyIdSource(string idSource, int importID, MySql.Data.MySqlClient.MySqlConnection connection)
        {
            // Restricted to top-level rows of this import and ordered by id, so the first staged
            // row for that source id wins when several exist.
            List<Document> documents = Read(Command(connection,
                "SELECT id, id_source, name, extension, path, id_filing_category, creation_date, modification_date, import_status " +
                "FROM document WHERE id_source = @idSource AND import_id = @importID AND parent_id IS NULL ORDER BY id LIMIT 1",
                ("@idSource", idSource), ("@importID", importID)),
                r => new Document
                {
                    Id = r.GetInt32(0),
                    IdSource = r.GetString(1),
                    Name = r.IsDBNull(2) ? null : r.GetString(2),
                    Extension = r.IsDBNull(3) ? null : r.GetString(3),
                    Path = r.IsDBNull(4) ? null : r.GetString(4),
                    IdFilingCategory = r.IsDBNull(5) ? null : r.GetInt32(5).ToString(),
                    CreationDate = r.IsDBNull(6) ? null : r.GetDateTime(6).ToString(DateFormat, CultureInfo.InvariantCulture),
                    ModificationDate = r.IsDBNull(7) ? null : r.GetDateTime(7).ToString(DateFormat, CultureInfo.InvariantCulture),
                    // A document moved to no status (null) has no DocumentImportStatus.
                    ImportStatus = r.IsDBNull(8) ? -1 : r.GetInt32(8)
                });
            return documents.Count == 0 ? null : documents[0];
        }

        public static int GetMaxVersionNumber(int idParent, MySql.Data.MySqlClient.MySqlConnection connection)
        {
            // COALESCE turns "no versions yet" into 0 instead of NULL, so the result is always an
            // int.
            return Convert.ToInt32(Command(connection, "SELECT COALESCE(MAX(version), 0) FROM document WHERE parent_id = @idParent",
                ("@idParent", idParent)).ExecuteScalar());
        }

        public static void InsertComment(int idDocument, string comment, MySql.Data.MySqlClient.MySqlConnection connection)
        {
            Command(connection, "INSERT INTO document_comment (id_document, comment) VALUES (@idDocument, @comment)",
                ("@idDocument", idDocument), ("@comment", comment)).ExecuteNonQuery();
        }

        public static void InsertErrorMessage(int idDocument, string message, MySql.Data.MySqlClient.MySqlConnection connection)
        {
            Command(connection, "INSERT INTO document_error (id_document, message) VALUES (@idDocument, @message)",
                ("@idDocument", idDocument), ("@message", message)).ExecuteNonQuery();
        }

        /// <summary>
        /// The number of the import's documents (not versions or copies) still waiting to be imported.
        /// </summary>
        public static int GetCountSourceDocuments(int importID, MySql.Data.MySqlClient.MySqlConnection connection)
        {
            // Counts only top-level documents whose status equals toImport (0); versions, copies
            // and rows with NULL or Error status are excluded.
            return Convert.ToInt32(Command(connection,
                "SELECT COUNT(*) FROM document WHERE import_id = @importID AND parent_id IS NULL AND import_status = @toImport",
                ("@importID", importID), ("@toImport", (int)DocumentImportStatus.toImport)).ExecuteScalar());
        }

        /// <summary>
        /// Moves the import's documents whose status is fromStatus (null is a status too) to toStatus.
        /// </summary>
        public static void UpdateStatusOfDocuments(int? fromStatus, int? toStatus, int importID, MySql.Data.MySqlClient.MySqlConnection connection)
        {
            // <=> is MariaDB's null-safe equality, so a null fromStatus selects rows whose status
            // is NULL, which plain = would never match; a null toStatus writes NULL.
            Command(connection, "UPDATE document SET import_status = @toStatus WHERE import_id = @importID AND import_status <=> @fromStatus",
                ("@toStatus", toStatus), ("@importID", importID), ("@fromStatus", fromStatus)).ExecuteNonQuery();
        }

        public static void UpdateDocument(int idDocument, int? importStatus, int importID, MySql.Data.MySqlClient.MySqlConnection connection)
        {
            // Both id and import must match. A null status writes NULL, which
            // GetDocumentbyIdSource reads back as -1.
            Command(connection, "UPDATE document SET import_status = @importStatus WHERE id = @id AND import_id = @importID",
                ("@importStatus", importStatus), ("@id", idDocument), ("@importID", importID)).ExecuteNonQuery();
        }

        public static void UpdateModificationDateOfDocument(int idDocument, string date, MySql.Data.MySqlClient.MySqlConnection connection)
        {
            // An empty date clears the column to NULL.
            Command(connection, "UPDATE document SET modification_date = @date WHERE id = @id",
                ("@date", NullIfEmpty(date)), ("@id", idDocument)).ExecuteNonQuery();
        }
        #endregion

        #region Helpers
        private static object NullIfEmpty(string value)
        {
            return string.IsNullOrEmpty(value) ? null : value;
        }

        /// <summary>
        /// A C# null is bound as DBNull.Value so the database receives SQL NULL. Parameter names
        /// must match the @ names in the SQL text.
        /// </summary>
        private static MySql.Data.MySqlClient.MySqlCommand Command(MySql.Data.MySqlClient.MySqlConnection connection, string sql, params (string Name, object Value)[] parameters)
        {
            var command = new MySql.Data.MySqlClient.MySqlCommand(sql, connection);
            foreach (var (name, value) in parameters)
            {
                command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            }
            return command;
        }

        private static int Insert(MySql.Data.MySqlClient.MySqlConnection connection, string sql, params (string Name, object Value)[] parameters)
        {
            var command = Command(connection, sql, parameters);
            command.ExecuteNonQuery();
            // LastInsertedId holds the auto-increment id produced by this command, narrowed from
            // long to int here.
            return (int)command.LastInsertedId;
        }

        /// <summary>
        /// Each call opens and disposes its own connection on DIConfig's database, separate from
        /// any connection a caller holds.
        /// </summary>
        private static void Execute(string sql, params (string Name, object Value)[] parameters)
        {
            using (var connection = MySqlConnection(DIConfig.DIConfigInstance.DbConfig))
            {
                OpenConnection(connection);
                Command(connection, sql, parameters).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Rows are mapped while the reader is open, and the reader is disposed before returning,
        /// so the caller's connection can run the next command; an empty result gives an empty
        /// list.
        /// </summary>
        private static List<T> Read<T>(MySql.Data.MySqlClient.MySqlCommand command, Func<DbDataReader, T> map)
        {
            var rows = new List<T>();
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    rows.Add(map(reader));
                }
            }
            return rows;
        }
        #endregion
    }
}
