namespace DataImporterDAO.DIEnum
{
    /// <summary>
    /// Type of a metadata, stored with it. The values start at 1, so a metadata stored without a
    /// type (0) is plain text for every extracter.
    /// </summary>
    public enum MetadataTypeEnum
    {
        Numeric = 1,
        Date,
        Decimal,
        Number,
        DateTime
    }

    /// <summary>
    /// Type of a Mirovel metadata value, compared as int with the MetadataTypeEnum that
    /// DbAccessMirovel puts in DocumentMetadata.MetaType: a Mirovel number is a money amount.
    /// </summary>
    public enum MetadataType
    {
        DateTime = MetadataTypeEnum.DateTime,
        Money = MetadataTypeEnum.Number
    }

    public enum ReportAction
    {
        StatusUpdate,
        ExtractionStatus,
        Info,
        Success,
        Line,
        Label
    }

    public enum FileExtension
    {
        XML,
        CSV,
        JSON
    }

    public enum DocumentImportStatus
    {
        toImport,
        Error
    }
}
