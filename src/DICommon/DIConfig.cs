using System;
using System.Collections.Generic;
using System.IO;
using DataImporterDAO;
using Newtonsoft.Json;

namespace DICommon
{
    /// <summary>
    /// Settings of the data importer, loaded once from Settings/DIConfig.json beside the library.
    /// </summary>
    public class DIConfig
    {
        private static readonly Lazy<DIConfig> instance = new Lazy<DIConfig>(() =>
            JsonConvert.DeserializeObject<DIConfig>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Settings", "DIConfig.json"))));

        public static DIConfig DIConfigInstance => instance.Value;

        /// <summary>The staging database.</summary>
        public DbConfig DbConfig { get; set; }

        /// <summary>Patterns of file names that the folder-to-queue extraction leaves where they are.</summary>
        public List<string> IgnoreFileMatchRegex { get; set; } = new List<string>();
    }

    /// <summary>
    /// Paths of the files and folders the extraction reads and writes, relative to the working directory.
    /// </summary>
    public static class DIConst
    {
        public const string CSV_MAPPING_FILING_CATEGORIES_PATH = "Mapping/FilingCategories.csv";
        public const string CSV_MAPPING_FILING_CATEGORIES_HEADER = "PortalFilingCategory;SourceFilingCategory";
        public const string CSV_MAPPING_METADATA_FOLDER_PATH = "Mapping/Metadata/";
        public const string CSV_MAPPING_METADATA_HEADER = "PortalMetadata;SourceMetadata;Type";
        /// <summary>Pairs "value;replacement" applied to the Mirovel metadata values.</summary>
        public const string CSV_REPLACE_VALUES_PATH = "Mapping/ReplaceValues.csv";
        public const string ImportsDataFolderTemp = "ImportsData/Temp/";
        public const string ImportToQueueToProcessFolder = "ImportToQueue/ToProcess";
    }
}
