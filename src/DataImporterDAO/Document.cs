/*
 * Data holders for a staged document, the error messages gathered for it and one metadata value
 * read for it. Only Document has behaviour: a Clone whose copy gets its own error list.
 */
using System;
using System.Collections.Generic;

namespace DataImporterDAO
{
    /// <summary>
    /// A document staged in the data importer database.
    /// </summary>
    public class Document : ICloneable
    {
        public int Id { get; set; }
        public string IdSource { get; set; }
        public string Name { get; set; }
        public string Extension { get; set; }
        public string Path { get; set; }
        public string IdFilingCategory { get; set; }
        public string CreationDate { get; set; }
        public string ModificationDate { get; set; }
        public string ImportDate { get; set; }
        public int ImportStatus { get; set; }
        public int? ParentId { get; set; }
        public int? Version { get; set; }
        public List<DocumentError> DocumentErrors { get; set; }

        public object Clone()
        {
            Document document = (Document)MemberwiseClone();
            // MemberwiseClone would share the list, so a new one is built. Adding or removing
            // errors on the copy leaves the original's list alone, but both lists still point to
            // the same DocumentError objects. A null list stays null.
            document.DocumentErrors = DocumentErrors == null ? null : new List<DocumentError>(DocumentErrors);
            return document;
        }
    }

    public class DocumentError
    {
        public DocumentError(string errMessage)
        {
            ErrMessage = errMessage;
        }

        public string ErrMessage { get; set; }
    }

    /// <summary>
    /// A metadata value read from the source for one document.
    /// </summary>
    public class DocumentMetadata
    {
        public int MetaId { get; set; }
        public string MetaValue { get; set; }
        public int MetaType { get; set; }
    }
}
