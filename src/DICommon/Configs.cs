using System;
using System.Collections.Generic;
using DataImporterDAO;
using DataImporterDAO.DIEnum;
using Newtonsoft.Json;

namespace DICommon
{
    /// <summary>
    /// Configuration of an extraction from metadata files (XML, CSV or JSON) watched in shared folders.
    /// </summary>
    public class GenericConfig : ICloneable
    {
        public FileExtension FileExtension { get; set; }
        public string CsvSeparator { get; set; }
        public bool IsCsvWithHeader { get; set; }
        /// <summary>true: one document per metadata file, the file of the same name; false: one per node, path at FileXPath.</summary>
        public bool UseSameName { get; set; }
        public string FileXPath { get; set; }
        public List<SharedFolder> SharedFolders { get; set; } = new List<SharedFolder>();

        public object Clone() => DeepCopy(this);

        internal static T DeepCopy<T>(T config) => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(config));
    }

    public class SharedFolder
    {
        public string Value { get; set; }
        public bool UseRemoteFolder { get; set; }
        public bool IncludeSubFolders { get; set; }
        public RemoteFolderSettings RemoteFolderSettings { get; set; }
    }

    public class RemoteFolderSettings
    {
        public string Login { get; set; }
        public string Domain { get; set; }
        public string Password { get; set; }
    }

    /// <summary>
    /// Configuration of an extraction that moves the files of folders to the import queue.
    /// </summary>
    public class FolderToQueueConfig : ICloneable
    {
        public List<ConfigurationFolder> Configurations { get; set; } = new List<ConfigurationFolder>();

        public object Clone() => GenericConfig.DeepCopy(this);
    }

    public class ConfigurationFolder
    {
        public SharedFolderQueue SharedFolder { get; set; }
        /// <summary>Stored as the metadata value of every document of the folder.</summary>
        public string Login { get; set; }
    }

    public class SharedFolderQueue
    {
        public string Value { get; set; }
        public bool UseRemoteFolder { get; set; }
        public RemoteFolderSettings RemoteFolderSettings { get; set; }
    }

    /// <summary>
    /// Configuration of an extraction from the Mirovel DMS's SQL Server database.
    /// </summary>
    public class MirovelConfig
    {
        public string ImportFromDate { get; set; }
        public string ImportToDate { get; set; }
        public DbConfig DbConfig { get; set; }
        public List<DocPath> DocPaths { get; set; } = new List<DocPath>();
        public List<RootPath> RootPaths { get; set; } = new List<RootPath>();

        /// <summary>Stores this configuration as the configuration configID.</summary>
        public void Save(int configID)
        {
            DbAccess.UpdateConfiguration(configID, this);
        }

        /// <summary>A path under the root paths; StartWith "true" also takes the paths under it.</summary>
        public class DocPath
        {
            public string Value { get; set; }
            public string StartWith { get; set; }
        }
    }

    public class RootPath
    {
        public string Path { get; set; }
        public int NbDocuments { get; set; }
        public string ImportFromDate { get; set; }
        public string ImportToDate { get; set; }
    }
}
