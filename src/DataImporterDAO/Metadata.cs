using DataImporterDAO.DIEnum;

namespace DataImporterDAO
{
    /// <summary>
    /// A metadata of a filing category. IdDMS is its label in the source; for a generic import that
    /// label is the XPath of its value, so MetadataXPath holds the same stored value.
    /// </summary>
    public class Metadata
    {
        public int Id { get; set; }
        public int FilingCategoryId { get; set; }
        public string IdDMS { get; set; }
        public bool IsMandatory { get; set; }
        public MetadataSettings MetadataSettings { get; set; }
        public string MetadataXPath { get; set; }
    }

    /// <summary>
    /// How a metadata value is read: its type and, for dates and numbers, their format.
    /// </summary>
    public class MetadataSettings
    {
        public MetadataTypeEnum Type { get; set; }
        public string DateFormat { get; set; }
        public string GroupNumeric { get; set; }
        public string DecimalSeparator { get; set; }
    }

    public class FilingCategory
    {
        public int Id { get; set; }
        public string IdDMS { get; set; }
    }

    /// <summary>
    /// A source filing category mapped to a portal filing category.
    /// </summary>
    public class MappingFilingCategory
    {
        public int IdSource { get; set; }
        public int IdPortal { get; set; }
        public string FilingCategoryPortal { get; set; }
    }

    /// <summary>
    /// The stored configuration of an import: a GenericConfig, MirovelConfig or FolderToQueueConfig.
    /// </summary>
    public class Configuration
    {
        public int ConfigID { get; set; }
        public object SerializedConfig { get; set; }
    }
}
