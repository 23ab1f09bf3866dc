using System;
using System.Linq;
using Xunit;

namespace DIExtraction.Tests
{
    public class DataFilingTests : Staging
    {
        [Fact]
        public void ImportsCategoriesMetadataAndTheirMappings()
        {
            int importID = NewImportID();
            // Tax and TAX name one portal category, kept with its first spelling, so five
            // categories and not six are expected below.
            WriteFile("Mapping/FilingCategories.csv", "PortalFilingCategory;SourceFilingCategory\nTax;Invoices\nTAX;Receipts\nHR;Payslips\n");
            // The type is read whatever its case ("date"). The Title line has no type and leaves
            // metadata_type null, which shows as nothing after the colon.
            WriteFile("Mapping/Metadata/Tax.csv", "PortalMetadata;SourceMetadata;Type\nAmount;total;Numeric\nDate;issued;date\nTitle;subject\n");
            // A row with one label is skipped, and the rows after it are imported.
            WriteFile("Mapping/Metadata/HR.csv", "PortalMetadata;SourceMetadata\nRemark\nEmployee;name\n");

            DataFiling.ImportFilingCategoriesAndMetadatasFromCSVFileIntoDB(importID);

            Assert.Equal(new[] { "Tax", "Invoices", "Receipts", "HR", "Payslips" },
                Rows("SELECT id_dms FROM filing_category WHERE import_id = @p0 ORDER BY id", importID).Select(r => r[0]));
            Assert.Equal(new[] { "Invoices>Tax", "Receipts>Tax", "Payslips>HR" },
                Rows("SELECT CONCAT(s.id_dms, '>', p.id_dms) FROM mapping_filing_category m JOIN filing_category s ON s.id = m.id_source " +
                     "JOIN filing_category p ON p.id = m.id_portal WHERE p.import_id = @p0 ORDER BY m.id", importID).Select(r => r[0]));
            // One portal metadata per line, one source metadata per source category of the portal label, linked.
            Assert.Equal(new[]
                {
                    "Amount/Tax <- total/Invoices:1", "Amount/Tax <- total/Receipts:1", "Date/Tax <- issued/Invoices:2",
                    "Date/Tax <- issued/Receipts:2", "Title/Tax <- subject/Invoices:", "Title/Tax <- subject/Receipts:", "Employee/HR <- name/Payslips:"
                },
                Rows("SELECT CONCAT(p.id_dms, '/', pc.id_dms, ' <- ', s.id_dms, '/', sc.id_dms, ':', COALESCE(s.metadata_type, '')) FROM mapping_metadata mm " +
                     "JOIN metadata p ON p.id = mm.id_metadata_portal JOIN metadata s ON s.id = mm.id_metadata_source " +
                     "JOIN filing_category pc ON pc.id = p.id_filing_category JOIN filing_category sc ON sc.id = s.id_filing_category " +
                     "WHERE p.import_id = @p0 ORDER BY mm.id", importID).Select(r => r[0]));
        }

        [Fact]
        public void InvalidCategoryLineFailsTheImportNamingItsLine()
        {
            int importID = NewImportID();
            WriteFile("Mapping/FilingCategories.csv", "PortalFilingCategory;SourceFilingCategory\nTax;Invoices\nHR\n");

            Exception error = Assert.Throws<Exception>(() => DataFiling.ImportFilingCategoriesAndMetadatasFromCSVFileIntoDB(importID));

            Assert.Equal(string.Format(DICommon.Resources.Resource.DataImporter_InvalidConfigurationMappingFilingRule, 3, "Mapping/FilingCategories.csv"), error.Message);
            // Not even the valid Tax line before the bad one is stored.
            Assert.Empty(Rows("SELECT id FROM filing_category WHERE import_id = @p0", importID));
        }

        [Fact]
        public void MissingMetadataFileFailsNamingItsFullPathAndKeepsTheCategories()
        {
            int importID = NewImportID();
            WriteFile("Mapping/FilingCategories.csv", "PortalFilingCategory;SourceFilingCategory\nTax;Invoices\n");

            Exception error = Assert.Throws<Exception>(() => DataFiling.ImportFilingCategoriesAndMetadatasFromCSVFileIntoDB(importID));

            // This message gives the path combined with the work folder.
            Assert.Contains(System.IO.Path.Combine(WorkFolder, "Mapping/Metadata/Tax.csv"), error.Message);
            // Tax and Invoices, inserted before the metadata file was looked for, stay in place
            // after the failure.
            Assert.Equal(2, Rows("SELECT id FROM filing_category WHERE import_id = @p0", importID).Count);
        }

        [Fact]
        public void MissingCategoryFileFailsTheImport()
        {
            Exception error = Assert.Throws<Exception>(() => DataFiling.ImportFilingCategoriesAndMetadatasFromCSVFileIntoDB(NewImportID()));

            Assert.Equal(string.Format(DICommon.Resources.Resource.DataImporterError_CannotFindFileOrIncorrectFormat, "Mapping/FilingCategories.csv"), error.Message);
        }
    }
}
