using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataImporterDAO;
using DataImporterDAO.DIEnum;
using MySql.Data.MySqlClient;

namespace DICommon.Helper
{
    public static class Utility
    {
        [ThreadStatic]
        private static MySqlConnection mySqlConnectionInstance;

        /// <summary>
        /// An open connection on DIConfig's database, shared by the calls of one thread and
        /// reopened when it is not open.
        /// </summary>
        public static MySqlConnection MySqlConnectionInstance
        {
            get
            {
                if (mySqlConnectionInstance == null || mySqlConnectionInstance.State != System.Data.ConnectionState.Open)
                {
                    mySqlConnectionInstance = DbAccess.MySqlConnection(DIConfig.DIConfigInstance.DbConfig);
                    DbAccess.OpenConnection(mySqlConnectionInstance);
                }
                return mySqlConnectionInstance;
            }
        }

        /// <summary>
        /// The non-empty lines of a ';'-separated file, cells trimmed; null when the file is missing.
        /// </summary>
        public static List<string[]> LoadCsvFile(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            return File.ReadAllLines(path)
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .Select(line => line.Split(';').Select(cell => cell.Trim()).ToArray())
                .ToList();
        }

        /// <summary>
        /// Removes the first line when its cells are the first cells of the header (case ignored).
        /// </summary>
        public static List<string[]> RemoveFirstLineIfHeader(string header, List<string[]> lines)
        {
            string[] headerCells = header.Split(';');
            if (lines.Count > 0 && lines[0].Length <= headerCells.Length
                && lines[0].Select((cell, i) => string.Equals(cell, headerCells[i], StringComparison.OrdinalIgnoreCase)).All(same => same))
            {
                lines.RemoveAt(0);
            }
            return lines;
        }

        /// <summary>
        /// A mapping line holds at least two labels, neither empty.
        /// </summary>
        public static bool IsValidArrayOfIds(string[] ids)
        {
            return ids != null && ids.Length >= 2 && !string.IsNullOrEmpty(ids[0]) && !string.IsNullOrEmpty(ids[1]);
        }

        /// <summary>
        /// The lines of a mapping file, or null when the file was missing or holds no line.
        /// </summary>
        public static List<string[]> ValidateCsvFileContaining(List<string[]> lines)
        {
            return lines == null || lines.Count == 0 ? null : lines;
        }

        /// <summary>
        /// The pairs (value, replacement) of the replace-values file; empty when there is none.
        /// </summary>
        public static List<Tuple<string, string>> LoadReplaceValues()
        {
            return (LoadCsvFile(DIConst.CSV_REPLACE_VALUES_PATH) ?? new List<string[]>())
                .Where(IsValidArrayOfIds)
                .Select(pair => Tuple.Create(pair[0], pair[1]))
                .ToList();
        }

        /// <summary>
        /// Records the error on the document and puts the document in Error.
        /// </summary>
        public static void AddDocumentError(int idDocument, string message, int importID, MySqlConnection connection)
        {
            DbAccess.InsertErrorMessage(idDocument, message, connection);
            DbAccess.UpdateDocument(idDocument, (int)DocumentImportStatus.Error, importID, connection);
        }

        /// <summary>
        /// The longest path of parent nodes that all XPaths share: /docs/doc/title and /docs/doc/file give /docs/doc.
        /// </summary>
        public static string GetCommonStartingXPath(string[] xPaths)
        {
            List<string[]> steps = xPaths.Select(xPath => xPath.Split('/')).ToList();
            int common = 0;
            while (steps.All(s => common < s.Length - 1 && s[common] == steps[0][common]))
            {
                common++;
            }
            return string.Join("/", steps[0].Take(common));
        }

        /// <summary>
        /// A file is valid when it exists and no other process holds it open.
        /// </summary>
        public static bool IsFileValid(string path)
        {
            try
            {
                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    return true;
                }
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Moves a file, creating the target's folder; false when the move fails.
        /// </summary>
        public static bool MoveFile(string from, string to)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(to)));
                File.Move(from, to);
                return true;
            }
            catch (Exception ex)
            {
                LogManager.Error(string.Format("Cannot move file {0} to {1}", from, to), typeof(Utility), ex);
                return false;
            }
        }
    }
}
