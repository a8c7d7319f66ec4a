/*
 * Runs exports through TestHost against its copy of the sample folder and checks the batch XML
 * filed under Batches, the exceptions raised and the fields written back to the documents. Each
 * test builds documents from generated image or PDF files, adjusts a shared default ExportSettings
 * and calls Execute. One test instead drives the CEConnectorKC.exe wrapper over anonymous pipes
 * itself, one pair edits the registry folder to test the installed version check, and the last
 * logs in to read the published classes. xUnit creates a new instance, and so a new TestHost, for
 * each test, and disposing it keeps each test's files and registry apart.
 */
using CECommon.Structures;
using CEConnectorKC.Settings;
using CEConnectorKC.Structures;
using System.Diagnostics;
using System.IO.Pipes;
using System.Xml.Linq;
using Xunit;

namespace CEConnectorKC.Tests
{
    public class ExportTests : IDisposable
    {
        private readonly TestHost host = new TestHost();

        public void Dispose() => host.Dispose();

        /// <summary>
        /// Default settings for the Invoices batch class at priority 4; tests that do not need a
        /// particular batch name keep the current-date placeholder as the name format.
        /// </summary>
        private static ExportSettings Settings(string batchNameFormat = "{CECurrentDate}")
        {
            return new ExportSettings
            {
                BatchClass = new CEContentType("Invoices"),
                BatchNameFormat = batchNameFormat,
                BatchPriority = 4,
                ResponseTimeout = 120,
            };
        }

        /// <summary>
        /// Assert.Single fails unless exactly one batch file was filed, so every call also checks
        /// that the export produced a single batch.
        /// </summary>
        private XElement FiledBatch() => XDocument.Load(Assert.Single(host.FiledBatches)).Root;

        /// <summary>
        /// Returns the Value attribute of the one child whose Name attribute matches; Single throws
        /// when the field is absent or repeated, which fails the test.
        /// </summary>
        private static string Field(XElement owner, string name) =>
            owner.Elements().Single(p => (string)p.Attribute("Name") == name).Attribute("Value").Value;

        [Fact]
        public void LoosePagesAreFiledInOrder()
        {
            // The TIFF gets two frames (red, green) and the PNG one, giving three pages in all.
            var tiff = host.MakeFile("scan.tif", "red", "green");
            var png = host.MakeFile("photo.png", "blue");
            host.AddDocument(tiff, ("NAME", "Morning"), ("SUPPLIER", "ACME"));
            host.AddDocument(png, ("NAME", "Evening"));
            // No document is selected, so ConvertText fills {NAME} from the first document: the
            // batch is named "Scans Morning", not "Scans Evening".
            var settings = Settings("Scans {NAME}");
            settings.BatchClass.FieldLinks.Add(new FieldLink("Supplier", "{SUPPLIER}"));

            Assert.True(host.Execute(settings));

            var batch = FiledBatch();
            Assert.Equal("Scans Morning", batch.Attribute("Name").Value);
            Assert.Equal("Invoices", batch.Attribute("BatchClass").Value);
            Assert.Equal("4", batch.Attribute("Priority").Value);
            // ACME comes from the first document, the only one that has SUPPLIER and the one the
            // populator reads.
            Assert.Equal("ACME", Field(batch, "Supplier"));
            // Pages keep document order and carry 1-based frame numbers: the TIFF gives frames 1
            // and 2, then the PNG gives frame 1.
            Assert.Equal(new[] { (tiff, "1"), (tiff, "2"), (png, "1") },
                batch.Element("LoosePages").Elements("Page").Select(p => (p.Attribute("File").Value, p.Attribute("Frame").Value)));
            // With no DocumentClass set, every page is filed loose and no Document element
            // appears.
            Assert.Empty(batch.Descendants("Document"));
        }

        [Fact]
        public void DocumentsAreFiledInAFolderWithTheirFields()
        {
            // CUSTOMER is on the first document only, and the single folder takes its value C-7.
            host.AddDocument(host.MakeFile("first.png", "red"), ("NUMBER", "INV-1"), ("CUSTOMER", "C-7"));
            host.AddDocument(host.MakeFile("second.png", "blue"), ("NUMBER", "INV-2"));
            var settings = Settings();
            settings.DocumentClass = new CEContentType("Invoice");
            settings.DocumentClass.FieldLinks.Add(new FieldLink("InvoiceNumber", "{NUMBER}"));
            settings.FormType = new CEContentType("Invoice Form");
            settings.FolderClass = new CEContentType("Customer");
            settings.FolderClass.FieldLinks.Add(new FieldLink("CustomerId", "{CUSTOMER}"));

            Assert.True(host.Execute(settings));

            var batch = FiledBatch();
            var folder = Assert.Single(batch.Elements("Folder"));
            Assert.Equal("Customer", folder.Attribute("FolderClass").Value);
            Assert.Equal("C-7", Field(folder, "CustomerId"));
            var documents = folder.Elements("Document").ToList();
            Assert.Equal(new[] { "INV-1", "INV-2" }, documents.Select(p => Field(p, "InvoiceNumber")));
            Assert.All(documents, p => Assert.Equal("Invoice Form", p.Attribute("FormType").Value));
            // Each PNG has one frame, so each document holds exactly one page.
            Assert.All(documents, p => Assert.Single(p.Elements("Page")));

            // The exporter records its documents in the last entry of BatchStructures, and the
            // test expects them numbered 1 and 2 in the order they were added.
            var docs = host.BatchStructures.Last().StatsExportDocs.Cast<KcDocStruct>().ToList();
            Assert.Equal(new[] { 1, 2 }, docs.Select(p => p.DocumentId));
            // Every document gets a KCBATCHID field equal to the filed batch's ExternalID, and its
            // last KCDOCUMENTID field matches its document number.
            Assert.All(docs, p => Assert.Contains(new KeyValuePair<string, string>("KCBATCHID", batch.Attribute("ExternalID").Value), p.WorkflowDocument.DynamicFields));
            Assert.Equal(new[] { "1", "2" }, docs.Select(p => p.WorkflowDocument.DynamicFields.Last(f => f.Key == "KCDOCUMENTID").Value));
        }

        [Fact]
        public void RefusedPdfIsImportedFromItsConvertedPages()
        {
            // The test expects this two-page PDF to be refused as a whole and imported from the
            // pages converted from it.
            var pdf = host.MakeFile("letter.pdf", "red", "blue");
            host.AddDocument(pdf);
            var settings = Settings();
            settings.DocumentClass = new CEContentType("Invoice");
            settings.FormType = new CEContentType("Invoice Form");

            Assert.True(host.Execute(settings));

            var document = Assert.Single(FiledBatch().Elements("Document"));
            // Converted pages are JPEG files beside the PDF, named after it with a 1-based page
            // suffix: letter_1.jpg and letter_2.jpg.
            Assert.Equal(new[] { Path.Combine(host.Folder, "letter_1.jpg"), Path.Combine(host.Folder, "letter_2.jpg") },
                document.Elements("Page").Select(p => p.Attribute("File").Value));
            // KcPageCount counts the two converted pages, not the single PDF file.
            Assert.Equal(2, ((KcDocStruct)host.BatchStructures.Last().StatsExportDocs.Single()).KcPageCount);
        }

        [Fact]
        public void UnreadableFileRollsTheBatchBack()
        {
            host.AddDocument(host.MakeFile("good.png", "red"));
            // A .tif file that holds plain text, so no image reader can open it.
            var broken = Path.Combine(host.Folder, "broken.tif");
            File.WriteAllText(broken, "not an image");
            host.AddDocument(broken);

            var e = Assert.ThrowsAny<Exception>(() => host.Execute(Settings()));

            // The exception names the broken file, and no batch is left behind even though
            // good.png came first and could be read.
            Assert.Contains("Failed to import file  (Backupimport): " + broken, e.Message);
            Assert.Empty(host.FiledBatches);
        }

        [Fact]
        public void FieldTheClassDoesNotDefineStopsTheExport()
        {
            host.AddDocument(host.MakeFile("page.png", "red"));
            var settings = Settings();
            // Approver is not a field of the Invoices batch class in the sample data; its value is
            // literal text with no placeholder.
            settings.BatchClass.FieldLinks.Add(new FieldLink("Approver", "Ann"));

            var e = Assert.ThrowsAny<Exception>(() => host.Execute(settings));

            Assert.Contains("Field 'Approver' does not exist in batch class 'Invoices'", e.Message);
            // Before the exception, the exporter reports through the progress sink that the batch
            // holds only this message and will be deleted.
            Assert.Contains(host.Messages, p => p.Message == "Current batch contains only this message and will be deleted");
            Assert.Empty(host.FiledBatches);
        }

        /// <summary>
        /// Talks to the wrapper over its pipes with two messages a batch, so that the second message is appended
        /// </summary>
        [Fact]
        public void RollbackOfAnAppendedMessageDeletesOnlyItsLoosePages()
        {
            // This exporter only turns objects into the text that the wrapper's commands carry;
            // Execute is never called on it.
            var exporter = new KcExporter(host, 1, CancellationToken.None);
            var settings = exporter.ObjectToString(Settings());
            var first = host.MakeFile("first.png", "red");
            using (var toWrapper = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.Inheritable))
            using (var fromWrapper = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable))
            {
                // Both client handles go in one argument, joined by ":::"; UseShellExecute false
                // lets the child process inherit them.
                var wrapper = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "KCExport", "CEConnectorKC.exe"),
                    toWrapper.GetClientHandleAsString() + ":::" + fromWrapper.GetClientHandleAsString()) { UseShellExecute = false });
                // Once the child holds its copies, the parent drops its own, so each pipe sees end
                // of stream when the wrapper closes its end.
                toWrapper.DisposeLocalCopyOfClientHandle();
                fromWrapper.DisposeLocalCopyOfClientHandle();
                var writer = new StreamWriter(toWrapper) { AutoFlush = true };
                var reader = new StreamReader(fromWrapper);
                // Skips progress lines that start with MSG: and returns the first other line, or
                // MSG:OK, as the reply to the command.
                string Send(string command)
                {
                    writer.WriteLine(command);
                    string line;
                    do line = reader.ReadLine(); while (line.StartsWith("MSG:") && line != "MSG:OK");
                    return line;
                }
                string Export(string file, params FieldLink[] fields)
                {
                    // Each call adds a new workflow document for the file, so the two messages
                    // carry different documents.
                    var docs = new List<StatsExportDoc> { new KcDocStruct(host.AddDocument(file)) };
                    // Both messages use the batch class Invoices and the name Scans; the wrapper's
                    // reply to ExportBatch is then passed back inside SetFields.
                    return Send("ExportBatch::2::" + settings + "::" + exporter.ObjectToString(new KcBatchStruct
                    {
                        StatsExportDocs = docs, StatsExportDocsList = docs, Fields = fields.ToList(),
                        BatchClass = "Invoices", BatchName = "Scans", BatchNameNoCurrentDateTime = "SCANS",
                    }));
                }
                // SYNC is written without reading a reply, ahead of the commands sent through
                // Send.
                writer.WriteLine("SYNC");
                Send("LoginToRuntimeSession::operator::secret");
                // The first message has no batch field links, so setting its fields succeeds with
                // MSG:OK.
                Assert.Equal("MSG:OK", Send("SetFields::" + Export(first) + "::" + settings));

                // The second message brings a two-frame TIFF and the Approver link that Invoices
                // does not define, so SetFields fails.
                var error = Send("SetFields::" + Export(host.MakeFile("second.tif", "green", "blue"), new FieldLink("Approver", "Ann")) + "::" + settings);

                Assert.StartsWith("ERR:Field 'Approver' does not exist in batch class 'Invoices'", error);
                // Closing the input pipe lets the wrapper finish, and the test waits for it to
                // exit before reading the filed batch.
                writer.Close();
                wrapper.WaitForExit();
            }
            // Only first.png remains among the loose pages: the second message's two TIFF pages
            // are gone, while the first message's page stays in the batch.
            Assert.Equal(new[] { first }, FiledBatch().Element("LoosePages").Elements("Page").Select(p => p.Attribute("File").Value));
        }

        [Theory]
        [InlineData("Receipts", null, "Batch class 'Receipts' does not exist")]
        [InlineData("Invoices", "Supplier", "Folder class 'Supplier' does not exist in batch class 'Invoices'")]
        public void ClassThatIsNotPublishedStopsTheExport(string batchClass, string folderClass, string message)
        {
            host.AddDocument(host.MakeFile("page.png", "red"));
            var settings = Settings();
            settings.BatchClass.Name = batchClass;
            // With Receipts, FolderClass stays unset, so only the batch class lookup can fail in
            // that case.
            settings.FolderClass = folderClass == null ? null : new CEContentType(folderClass);

            var e = Assert.ThrowsAny<Exception>(() => host.Execute(settings));

            Assert.StartsWith(message, e.Message);
            Assert.Empty(host.FiledBatches);
        }

        [Theory]
        [InlineData(null, "Atleast 1 rule exporting to Kofax Capture exists but it is not present on this system")]
        [InlineData("9.0", "Brateria only supports Kofax Capture versions 10 and higher")]
        public void KofaxCaptureMustBeInstalledAtVersion10OrHigher(string version, string message)
        {
            // Registry.LocalMachine reads Registry/HKEY_LOCAL_MACHINE under KOFAX_STANDIN_DIR,
            // which TestHost sets to Folder: each key is a folder, and CurrentVersion is a file
            // holding the version text.
            var value = Path.Combine(host.Folder, "Registry", "HKEY_LOCAL_MACHINE", "Software", "wow6432node", "Kofax Image Products", "Ascent Capture", "3.0", "CurrentVersion");
            // Deleting the value makes GetValue return null, as if Kofax Capture were not
            // installed; writing 9.0 gives a version below 10.
            if (version == null)
                File.Delete(value);
            else
                File.WriteAllText(value, version);
            host.AddDocument(host.MakeFile("page.png", "red"));

            var e = Assert.ThrowsAny<Exception>(() => host.Execute(Settings()));

            Assert.StartsWith(message, e.Message);
        }

        [Fact]
        public void RuleEditorListsTheClassesOfThePublishedBatchClass()
        {
            using (var exporter = new KcExporter(host, 1, CancellationToken.None))
            {
                // The cached class lists are read after logging in with the same user name and
                // password that the host's authentication holds.
                exporter.LoginToRuntimeSession("operator", "secret");

                var batchClass = Assert.Single(exporter.BatchClassesCached);
                Assert.Equal("Invoices", batchClass.Name);
                Assert.Equal(new[] { "Supplier" }, batchClass.AvailableFields);
                // Document classes start with the loose-pages placeholder and the unclassified
                // entry, then the published Invoice class.
                Assert.Equal(new[] { ExportSettings.cLoosePagesString, "(Unclassified document)", "Invoice" },
                    exporter.DocumentClassesCached.Select(p => p.Name));
                Assert.Equal(new[] { "InvoiceNumber" }, exporter.DocumentClassesCached.Last().AvailableFields);
                // Form types carry their parent document class; the filter keeps those of Invoice,
                // led by the no-form-type placeholder.
                Assert.Equal(new[] { ExportSettings.cNoFormType, "Invoice Form" },
                    exporter.FormTypesCached.Where(p => p.Parent.Name == "Invoice").Select(p => p.Name));
                // Folder classes likewise start with the no-folder-class placeholder.
                Assert.Equal(new[] { ExportSettings.cNoFolderClass, "Customer" }, exporter.FolderClassesCached.Select(p => p.Name));
                Assert.Equal(new[] { "CustomerId" }, exporter.FolderClassesCached.Last().AvailableFields);
            }
        }
    }
}
