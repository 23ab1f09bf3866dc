/*
 * Runs the generic extraction end to end. Each test writes metadata files under WorkFolder and
 * registers an import whose metadata are a title, a dd/MM/yyyy date and a decimal, each read by
 * XPath. It then starts GenericDataExtracter on one shared dashboard and waits on a file leaving
 * its folder or on a dashboard counter. Only then does it check the stored documents, metadata
 * values and errors, and the copies under ImportsData/Temp. Document rows read as name, extension,
 * folder with a backslash appended, SOURCE (or - without a filing category), then 0, or 1 where an
 * error was recorded.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DICommon;
using DataImporterDAO.DIEnum;
using Xunit;

namespace DIExtraction.Tests
{
    public class GenericTests : Staging
    {
        /// <summary>
        /// With this format 05/03/2021 is 5 March and is stored as 2021-03-05, while 2021-03-05
        /// fails it.
        /// </summary>
        private const string DateSettings = "{\"DateFormat\":\"dd/MM/yyyy\"}";
        /// <summary>
        /// Comma groups and a point marks the decimal, so 1,250.5 is stored as 1250,5 and 12.5 as
        /// 12,5.
        /// </summary>
        private const string AmountSettings = "{\"GroupNumeric\":\",\",\"DecimalSeparator\":\".\"}";

        private readonly DashboardViewModel dashboard = new DashboardViewModel();

        public override void Dispose()
        {
            // Cancelling ends the extraction, as the pause test shows, so the watcher started by
            // Start does not outlive the test.
            dashboard.TokenSource.Cancel();
            base.Dispose();
        }

        /// <summary>
        /// The semicolon separator and header flag matter only to the CSV case, whose first line
        /// names its columns. fileXPath finds each record's file path; same-name mode leaves it
        /// null and pairs each metadata file with the file of the same base name.
        /// </summary>
        private GenericConfig Config(FileExtension extension, string folder, string fileXPath = null, bool useSameName = false)
        {
            return new GenericConfig
            {
                FileExtension = extension,
                CsvSeparator = ";",
                IsCsvWithHeader = true,
                UseSameName = useSameName,
                FileXPath = fileXPath,
                SharedFolders = new List<SharedFolder> { new SharedFolder { Value = Path.Combine(WorkFolder, folder) } }
            };
        }

        /// <summary>Creates the import, its metadata being title, issued (date) and amount (decimal) at the given node, each read through the text step, and starts the watcher.</summary>
        private int Start(GenericConfig config, string node, string amountSettings = AmountSettings, string text = "/text()")
        {
            dashboard.ImportID = NewImportID();
            // With the default text step the XPaths read like /docs/doc/title/text(); an empty
            // text selects the elements themselves, such as /doc/title.
            CreateImport(dashboard.ImportID, config,
                (node + "/title" + text, null, null),
                (node + "/issued" + text, MetadataTypeEnum.Date, DateSettings),
                (node + "/amount" + text, MetadataTypeEnum.Decimal, amountSettings));
            // The extraction goes on after this returns, so tests wait with WaitFor for the effect
            // they check.
            new GenericDataExtracter().ExtractDocuments(config, dashboard);
            return dashboard.ImportID;
        }

        [Fact]
        public void ExtractsEachDocumentOfAnXmlFile()
        {
            WriteFile("in/batch.xml", "<docs><doc><title>Invoice 1</title><issued>05/03/2021</issued><amount>1.234,5</amount><file>/share/a/inv1.pdf</file></doc>" +
                "<doc><title>Invoice 2</title><file>/share/b/inv2.tif</file></doc></docs>");

            // Separators other than the machine culture's are replaced before the value is parsed.
            int importID = Start(Config(FileExtension.XML, "in", "/docs/doc/file"), "/docs/doc", "{\"GroupNumeric\":\".\",\"DecimalSeparator\":\",\"}");

            WaitFor(() => !File.Exists(Path.Combine(WorkFolder, "in/batch.xml")));
            Assert.Equal(new[] { "inv1|.pdf|/share/a\\|SOURCE|0", "inv2|.tif|/share/b\\|SOURCE|0" }, Documents(importID));
            // inv1.pdf under /share/a gives the row inv1, .pdf, /share/a with a backslash. The
            // second doc has no issued or amount node, so only its title is stored. With .
            // grouping and , as the decimal mark, 1.234,5 becomes 1234,5.
            Assert.Equal(new[]
                {
                    "inv1:/docs/doc/title/text()=Invoice 1", "inv1:/docs/doc/issued/text()=2021-03-05", "inv1:/docs/doc/amount/text()=1234,5",
                    "inv2:/docs/doc/title/text()=Invoice 2"
                }, MetadataValues(importID));
            // The metadata file ends up in ImportsData/Temp named after its last document's ID, as
            // that ID followed by _batch.xml.
            string lastId = Rows("SELECT MAX(id) FROM document WHERE import_id = @p0", importID)[0][0];
            Assert.True(File.Exists(Path.Combine(WorkFolder, "ImportsData/Temp", lastId + "_batch.xml")));
            Assert.Equal((2, 2, 2, 0, true), (dashboard.NbDocsTotal, dashboard.NbDocstoImportTotal, dashboard.NbDocsExtracted, dashboard.NbDocsErrorExtraction, dashboard.StartImport));
        }

        [Fact]
        public void SameNameModeStagesTheFileOfTheMetadataFileName()
        {
            WriteFile("in/scan1.xml", "<doc><title>Scan 1</title><amount>1,250.5</amount></doc>");
            WriteFile("in/scan1.tif", "image");
            WriteFile("in/scan2.xml", "<doc><title>Scan 2</title></doc>");

            // The metadata XPaths select elements.
            int importID = Start(Config(FileExtension.XML, "in", useSameName: true), "/doc", text: "");

            WaitFor(() => dashboard.NbDocsExtracted == 2);
            string folder = Path.Combine(WorkFolder, "in") + "\\";
            // scan1.tif lies beside scan1.xml and gives .tif; scan2 has no such file, yet its
            // document is stored with .pdf.
            Assert.Equal(new[] { "scan1|.tif|" + folder + "|SOURCE|0", "scan2|.pdf|" + folder + "|SOURCE|0" }, Documents(importID));
            Assert.Equal(new[] { "scan1:/doc/title=Scan 1", "scan1:/doc/amount=1250,5", "scan2:/doc/title=Scan 2" }, MetadataValues(importID));
            WaitFor(() => !File.Exists(Path.Combine(WorkFolder, "in/scan2.xml")));
            // Taken in ID order, the lower ID must carry scan1's copy and the higher one scan2's.
            string[] ids = Rows("SELECT id FROM document WHERE import_id = @p0 ORDER BY id", importID).Select(r => r[0]).ToArray();
            Assert.True(File.Exists(Path.Combine(WorkFolder, "ImportsData/Temp", ids[0] + "_scan1.xml")));
            Assert.True(File.Exists(Path.Combine(WorkFolder, "ImportsData/Temp", ids[1] + "_scan2.xml")));
        }

        [Theory]
        [InlineData(FileExtension.CSV, "batch.csv", "title;issued;amount;file\nInvoice 1;05/03/2021;12.5;/share/inv1.pdf\n", "/root/row")]
        [InlineData(FileExtension.JSON, "batch.json", "[{\"title\":\"Invoice 1\",\"issued\":\"05/03/2021\",\"amount\":\"12.5\",\"file\":\"/share/inv1.pdf\"}]", "/root/item")]
        public void ExtractsCsvAndJsonFilesThroughTheirXmlForm(FileExtension extension, string name, string content, string node)
        {
            WriteFile("in/" + name, content);
            WriteFile("in/ignored.xml", "<docs/>");

            // The CSV lines become /root/row elements named by the header and the JSON items
            // become /root/item, so the usual XPaths under that node still reach title, issued,
            // amount and file.
            int importID = Start(Config(extension, "in", node + "/file"), node);

            WaitFor(() => dashboard.NbDocsExtracted == 1);
            Assert.Equal(new[] { "inv1|.pdf|/share\\|SOURCE|0" }, Documents(importID));
            Assert.Equal(new[] { "inv1:" + node + "/title/text()=Invoice 1", "inv1:" + node + "/issued/text()=2021-03-05", "inv1:" + node + "/amount/text()=12,5" }, MetadataValues(importID));
            // ignored.xml has the wrong extension for this import and so is left in place.
            Assert.True(File.Exists(Path.Combine(WorkFolder, "in/ignored.xml")));
        }

        [Fact]
        public void RecordsEachErrorAndGoesOnWithTheNextFile()
        {
            // The first doc's year-first date fails dd/MM/yyyy, giving the late error; the second
            // has no file node, which records an error against 1-bad itself.
            WriteFile("in/1-bad.xml", "<docs><doc><title>Late</title><issued>2021-03-05</issued><file>/share/late.pdf</file></doc>" +
                "<doc><title>No file</title></doc></docs>");
            WriteFile("in/2-broken.xml", "<docs><doc>");
            // With 0_2-broken.xml and 0_2-broken_0.xml through _49.xml all taken, the broken
            // file's copy must go to 0_2-broken_50.xml, as the last assert reads.
            WriteFile("ImportsData/Temp/0_2-broken.xml", "an earlier file of that name");
            for (int i = 0; i < 50; i++)
            {
                WriteFile("ImportsData/Temp/0_2-broken_" + i + ".xml", "an earlier file of that name");
            }
            // 12x is no decimal, so the good document is stored with an error naming the XPath,
            // the value and the type.
            WriteFile("in/3-good.xml", "<docs><doc><title>Good</title><amount>12x</amount><file>/share/good.pdf</file></doc></docs>");

            int importID = Start(Config(FileExtension.XML, "in", "/docs/doc/file"), "/docs/doc");

            WaitFor(() => !File.Exists(Path.Combine(WorkFolder, "in/3-good.xml")));
            // The folder's files come in no set order.
            Assert.Equal(new[] { "1-bad|.xml|" + Path.Combine(WorkFolder, "in") + "\\|SOURCE|1", "2-broken|.xml|" + Path.Combine(WorkFolder, "in") + "\\|SOURCE|1",
                "good|.pdf|/share\\|SOURCE|1", "late|.pdf|/share\\|SOURCE|1" }, Documents(importID).OrderBy(d => d));
            string error = DICommon.Resources.Resource.DataImporter_ErrorWhileExtraction;
            Assert.Equal(new[]
                {
                    "1-bad:" + error + DICommon.Resources.Resource.DataImporter_DataExtracter_NoNodePathConfigured,
                    "2-broken:" + error + string.Format(DICommon.Resources.Resource.DataImporter_ErrorLoadingMetadataFile, Path.Combine(WorkFolder, "in/2-broken.xml")),
                    "good:" + error + string.Format(DICommon.Resources.Resource.DataImporter_ErrorExtractionDecimalType, "/docs/doc/amount/text()", "12x", "Decimal"),
                    "late:" + error + string.Format(DICommon.Resources.Resource.DataImporter_ErrorExtractionDateFormat, "/docs/doc/issued/text()", "2021-03-05", "dd/MM/yyyy")
                }, Errors(importID).OrderBy(e => e));
            // There are four errors (late, 1-bad, 2-broken and good), and each also shows as a red
            // message.
            Assert.Equal(4, dashboard.NbDocsErrorExtraction);
            Assert.Equal(4, dashboard.Messages.Count(m => m.Color == "Red"));
            Assert.Equal("<docs><doc>", File.ReadAllText(Path.Combine(WorkFolder, "ImportsData/Temp/0_2-broken_50.xml")));
        }

        [Fact]
        public void RecordsTheErrorOfAFileWhoseImportHasNoFilingCategoryAndGoesOn()
        {
            WriteFile("in/batch.xml", "<docs/>");
            GenericConfig config = Config(FileExtension.XML, "in", "/docs/doc/file");
            dashboard.ImportID = NewImportID();
            // Only the configuration is stored, with none of the metadata that Start's
            // CreateImport adds, so the import has no filing category.
            DataImporterDAO.DbAccess.InsertConfiguration(dashboard.ImportID, config);
            new GenericDataExtracter().ExtractDocuments(config, dashboard);

            WaitFor(() => Errors(dashboard.ImportID).Any());
            // The file is recorded with - in place of SOURCE and with the error flag 1, and
            // EndExtraction stays false because extraction carries on.
            Assert.Equal(new[] { "batch|.xml|" + Path.Combine(WorkFolder, "in") + "\\|-|1" }, Documents(dashboard.ImportID));
            Assert.False(dashboard.EndExtraction);
        }

        [Fact]
        public void PauseHoldsTheWatcherAndCancelEndsIt()
        {
            // Pausing happens before Start, so the file written afterwards must wait; the
            // one-second sleep only shows that nothing was stored in that time.
            dashboard.Paused = true;
            int importID = Start(Config(FileExtension.XML, "in", "/docs/doc/file"), "/docs/doc");
            WriteFile("in/batch.xml", "<docs><doc><title>Invoice 1</title><file>/share/inv1.pdf</file></doc></docs>");

            System.Threading.Thread.Sleep(1000);
            Assert.Empty(Documents(importID));
            dashboard.Paused = false;
            WaitFor(() => dashboard.NbDocsExtracted == 1);

            dashboard.TokenSource.Cancel();
            WaitFor(() => dashboard.EndExtraction);
            Assert.Equal(DICommon.Resources.Resource.DataImporterUI_Status_Ended, dashboard.ExtractionState.Message);
            Assert.Equal(DICommon.Resources.Resource.DataImporterUI_Message_EndExtraction, dashboard.Messages.Last().Message);
        }

        [Fact]
        public void ExtractsFromARemoteFolderItCanConnectToAndSkipsTheOthers()
        {
            GenericConfig config = Config(FileExtension.XML, "share", "/docs/doc/file");
            // This folder comes first and is never created, so it cannot be connected to; the
            // share folder after it is still read.
            config.SharedFolders.Insert(0, new SharedFolder { Value = Path.Combine(WorkFolder, "missing") });
            foreach (SharedFolder folder in config.SharedFolders)
            {
                folder.UseRemoteFolder = true;
                folder.RemoteFolderSettings = new RemoteFolderSettings { Login = "importer", Domain = "CORP", Password = "secret" };
            }
            WriteFile("share/batch.xml", "<docs><doc><title>Invoice 1</title><file>/share/inv1.pdf</file></doc></docs>");

            int importID = Start(config, "/docs/doc");

            WaitFor(() => dashboard.NbDocsExtracted == 1);
            Assert.Equal(new[] { "inv1|.pdf|/share\\|SOURCE|0" }, Documents(importID));
        }
    }
}
