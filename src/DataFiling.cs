/*
 * Loads filing-category and metadata mapping configuration from CSV files into the MySQL database
 * for one import id. The public entry point opens a connection and runs the category import in one
 * transaction, commits it, then runs the metadata import in a second transaction. The category
 * step reads a single file of portal-label/label pairs, inserts each distinct label once, and adds
 * a mapping row per line. The metadata step reads those mappings back and, for each distinct
 * portal category, loads that category's own CSV and inserts linked metadata rows. Every failure
 * is logged and rethrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DICommon;
using DICommon.Helper;

using DataImporterDAO;
using DataImporterDAO.DIEnum;

using MySql.Data.MySqlClient;

namespace DIExtraction
{
	/// <summary>
	/// Filings Extraction Process
	/// </summary>
	public class DataFiling
	{
		#region Public Methods
		public static void ImportFilingCategoriesAndMetadatasFromCSVFileIntoDB(int importID)
		{
            // Both start as null so the catch and finally blocks can run even when opening the
            // connection or beginning a transaction fails.
            MySqlTransaction mySqlTransaction = null;
            MySqlConnection mySqlConnection = null;
            try
            {
                // Open DB Connection
                mySqlConnection = DbAccess.MySqlConnection(DIConfig.DIConfigInstance.DbConfig);
                DbAccess.OpenConnection(mySqlConnection);

                // Load data into DB
                mySqlTransaction = mySqlConnection.BeginTransaction();
             
                ImportFilingCategoriesFromCSVFileIntoDB(importID, mySqlConnection);

                // The categories are committed before metadata starts because the metadata step
                // reads them back through GetMappingFilingCategory, so categories stay in the
                // database even if the metadata step later fails.
                mySqlTransaction.Commit();

                mySqlTransaction = mySqlConnection.BeginTransaction();

                ImportMetadataFromCSVFileIntoDB(importID, mySqlConnection);

                mySqlTransaction.Commit();
            }
            catch (Exception ex)
            {
                // Rollback Transaction
                mySqlTransaction?.Rollback();

                LogManager.Error(string.Format("Error while ImportFilingCategoriesAndMetadatasFromCSVFileIntoDB for import Id = {0}", importID), typeof(DataFiling), ex);

                // A bare throw keeps the original stack trace for the caller after logging.
                throw;
            }
            finally
            {
                DbAccess.CloseConnection(mySqlConnection);
            }
        }
     
		#endregion

		#region Private Methods

        /// <summary>
        /// Reads the filing-category CSV, where column 0 is a portal category label and column 1 a
        /// category label. Labels are deduplicated case-insensitively through upper-cased
        /// dictionary keys, so only the first spelling seen is stored. Each valid row adds one
        /// mapping row, so duplicate lines yield duplicate mappings.
        /// </summary>
        private static void ImportFilingCategoriesFromCSVFileIntoDB(int importID, MySqlConnection mySqlConnection)
        {
            LogManager.Info("Start of insertion filing categories from CSV File into DB", typeof(DataFiling));

            int count = 0;
            try
            {
                List<string[]> lstFilingCategories = Utility.LoadCsvFile(DIConst.CSV_MAPPING_FILING_CATEGORIES_PATH);
                // A null or empty file result is treated as missing or badly formatted and throws
                // below.
                if (lstFilingCategories != null && lstFilingCategories.Count > 0)
                {
                    // The count before header removal is kept so error messages can report the
                    // line number in the file. For example, with a header and four rows, linesRead
                    // is 5 and the list keeps 4 rows, so the row at index 2 is reported as 2 + 1 +
                    // 5 - 4 = 4.
                    int linesRead = lstFilingCategories.Count;
                    lstFilingCategories = Utility.RemoveFirstLineIfHeader(DIConst.CSV_MAPPING_FILING_CATEGORIES_HEADER, lstFilingCategories);
                    Dictionary<string, int> filingCategoryPortalLabelVsIdMapping = new Dictionary<string, int>();
                    // The portal and label dictionaries are separate, so text that appears in both
                    // columns is inserted as two distinct categories.
                    Dictionary<string, int> filingCategoryLabelVsIdMapping = new Dictionary<string, int>();
                    foreach (string[] strFilingCategory in lstFilingCategories)
                    {
                        if (Utility.IsValidArrayOfIds(strFilingCategory))
                        {
                            if (!filingCategoryPortalLabelVsIdMapping.Keys.Contains(strFilingCategory[0].ToUpper()))
                            {
                                int idPortal = DbAccess.InsertFilingCategory(strFilingCategory[0], importID, mySqlConnection);
                                filingCategoryPortalLabelVsIdMapping.Add(strFilingCategory[0].ToUpper(), idPortal);
                            }

                            if (!filingCategoryLabelVsIdMapping.Keys.Contains(strFilingCategory[1].ToUpper()))
                            {
                                int id = DbAccess.InsertFilingCategory(strFilingCategory[1], importID, mySqlConnection);
                                filingCategoryLabelVsIdMapping.Add(strFilingCategory[1].ToUpper(), id);
                            }

                            // Both ids are certain to be present here because the two blocks above
                            // add any missing key. With rows "A;x" and "a;y", portal "A" is
                            // inserted once and both x and y are mapped to its id.
                            DbAccess.InsertMappingFilingCategory(filingCategoryLabelVsIdMapping[strFilingCategory[1].ToUpper()], filingCategoryPortalLabelVsIdMapping[strFilingCategory[0].ToUpper()], mySqlConnection);
                            count++;
                        }
                        else
                        {
                            // The reported line number is one-based in the file, the header line
                            // counted, and the first invalid row aborts the whole file.
                            throw new Exception(string.Format(DICommon.Resources.Resource.DataImporter_InvalidConfigurationMappingFilingRule, lstFilingCategories.IndexOf(strFilingCategory) + 1 + linesRead - lstFilingCategories.Count, DIConst.CSV_MAPPING_FILING_CATEGORIES_PATH));
                        }
                    }
                }
                else
                {
                    throw new Exception(string.Format(DICommon.Resources.Resource.DataImporterError_CannotFindFileOrIncorrectFormat, DIConst.CSV_MAPPING_FILING_CATEGORIES_PATH));
                }
            }
            catch (Exception ex)
            {
                // The error is logged here and again by the public method before it reaches the
                // caller.
                LogManager.Error("Error importing filing categories from CSV", typeof(DataFiling), ex);
                throw;
            }
            // The count reports mapping rows written, not distinct categories inserted.
            LogManager.Info(string.Format("End of insertion filing categories from CSV File into DB => {0} inserted", count), typeof(DataFiling));
        }
		/// <summary>
		/// Import all metadata from CSV file into DB
		/// </summary>
		private static void ImportMetadataFromCSVFileIntoDB(int importID, MySqlConnection mySqlConnection)
		{
            // Builds metadata from one CSV per portal category, named after the portal label, in
            // the metadata folder. For each valid row, column 0 becomes one metadata entry under
            // the portal category. Column 1 becomes one entry under every source category mapped
            // to that portal, each linked back to the portal entry.
            LogManager.Info("Start of insertion metadatas from CSV File into DB", typeof(DataFiling));

            int count = 0;
            try
            {
                List<MappingFilingCategory> lstMappingFilingCategories = DbAccess.GetMappingFilingCategory(importID, mySqlConnection);
                // Distinct compares exactly, so portal labels differing only in case would load
                // separate files.
                var portalFilingCategories = lstMappingFilingCategories.Select(x => x.FilingCategoryPortal).Distinct();
                foreach (string portalfilingCategory in portalFilingCategories)
                {
                    try
                    {
                        string fileLocation = DIConst.CSV_MAPPING_METADATA_FOLDER_PATH + portalfilingCategory + ".csv";
                        var fileMappingMetaData = Utility.LoadCsvFile(fileLocation);

                        fileMappingMetaData = Utility.ValidateCsvFileContaining(fileMappingMetaData);

                        // A null result from validation means the file is missing or unusable, and
                        // it throws below.
                        if (fileMappingMetaData != null)
                        {
                            fileMappingMetaData = Utility.RemoveFirstLineIfHeader(DIConst.CSV_MAPPING_METADATA_HEADER, fileMappingMetaData);
                            foreach (string[] metaData in fileMappingMetaData)
                            {
                                if (Utility.IsValidArrayOfIds(metaData))
                                {
                                    // The lookup cannot return null because the portal label was
                                    // taken from this same list. The id of the first matching
                                    // mapping is used for every row.
                                    string idPortalCategory = lstMappingFilingCategories.FirstOrDefault(meta => meta.FilingCategoryPortal == portalfilingCategory).IdPortal.ToString();
                                    int idMetadata = DbAccess.InsertMetadata(metaData[0], idPortalCategory, null, "", importID, mySqlConnection);
                                    foreach (var meta_mapping_filing in lstMappingFilingCategories.Where(meta => meta.FilingCategoryPortal == portalfilingCategory))
                                    {
                                        MetadataTypeEnum? metadataTypeEnum = null;
                                        // The optional third column sets the item type when it
                                        // matches Numeric or Date in any case. Otherwise the type
                                        // stays null.
                                        if (metaData.Count() == 3 && metaData[2].ToUpper() == MetadataTypeEnum.Numeric.ToString().ToUpper())
                                        {
                                            metadataTypeEnum = MetadataTypeEnum.Numeric;
                                        }
                                        else if (metaData.Count() == 3 && metaData[2].ToUpper() == MetadataTypeEnum.Date.ToString().ToUpper())
                                        {
                                            metadataTypeEnum = MetadataTypeEnum.Date;
                                        }

                                        string idSourceItem = meta_mapping_filing.IdSource.ToString();
                                        int idMetadataItem = DbAccess.InsertMetadata(metaData[1], idSourceItem, null, "", importID, mySqlConnection, metadataTypeEnum);

                                        DbAccess.InsertMappingMetadata(idMetadata, idMetadataItem, mySqlConnection);
                                        // Counts item mappings. A portal with two source
                                        // categories and three valid rows inserts three portal
                                        // entries, six item entries, and adds 6 to the count.
                                        count++;
                                    }
                                }
                                else
                                {
                                    // Unlike the category file, an invalid metadata row is only
                                    // warned about and skipped.
                                    LogManager.Warn(string.Format("Metadata's Mapping is not valid. Please, verify line containing : {0}", string.Join(";", metaData)), typeof(DataFiling));
                                }
                            }
                        }
                        else
                        {
                            throw new Exception(string.Format("Cannot find file {0} or format is incorrect", fileLocation));
                        }
                    }
                    catch (Exception ex)
                    {
                        string fullPathFile = System.IO.Path.GetFullPath(DIConst.CSV_MAPPING_METADATA_FOLDER_PATH) + portalfilingCategory + ".csv";
                        // Any failure for this portal, including database errors, is wrapped with
                        // the portal label and the absolute file path while keeping the original
                        // as the inner exception. This also stops the remaining portal categories
                        // from loading.
                        throw new Exception(string.Format(DICommon.Resources.Resource.DataImporter_InvalidConfigurationMappingMetadata, portalfilingCategory, fullPathFile), ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged here and again by the public method, then rethrown.
                LogManager.Error("Error importing metadatas from CSV", typeof(DataFiling), ex);
                throw;
            }
            LogManager.Info(string.Format("End of insertion metadatas from CSV File into DB => {0} inserted", count), typeof(DataFiling));
        }

        #endregion
	}
}
