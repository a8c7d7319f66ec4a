// Does the part of the product's workflow engine (the host, not part of this project) and no more:
// reads a rule, answers the authentication lookup, lists the rule editor's classes or runs an export.
using CECommon.Interfaces;
using CECommon.Structures;
using CEConnectorKC;
using CEConnectorKC.Settings;
using CEConnectorKC.Structures;
using System.Text.RegularExpressions;
using System.Xml;

namespace KcExportHost
{
    /// <summary>
    /// Program acts as the engine's side of the exchange: the same instance is passed to the
    /// KcExporter constructor and to Execute, which receives it both as the message it works on and
    /// as its placeholder filler, so batches the exporter records end up in BatchStructures here.
    /// </summary>
    class Program : IDocumentProcess, IFieldPopulator, IProgress<ProgressMessage>
    {
        public List<StatsExportBatch> BatchStructures { get; } = new List<StatsExportBatch>();
        public List<WorkflowDocument> CurrentExportDocumentsAll { get; } = new List<WorkflowDocument>();
        public WorkflowDocument SelectedDocument { get; set; }

        /// <summary>
        /// Each {NAME} made of word characters is replaced: CECurrentDate gives the local date as
        /// 2024-03-05-style text, CECurrentTime gives 14:05:09 as "14.05.09", and any other name
        /// takes the value of the last dynamic field with that key. Fields come from the selected
        /// document, or from the first export document when none is selected. An unknown name, or
        /// no document at all, leaves the placeholder as written, so "{FILENAME}.tif" with FILENAME
        /// "a.pdf" gives "a.pdf.tif" and "{X}" stays "{X}".
        /// </summary>
        public string ConvertText(string text, IDocumentProcess docProcess)
        {
            var doc = docProcess.SelectedDocument ?? docProcess.CurrentExportDocumentsAll.FirstOrDefault();
            return Regex.Replace(text, @"\{(\w+)\}", m => m.Groups[1].Value switch
            {
                "CECurrentDate" => DateTime.Now.ToString("yyyy-MM-dd"),
                "CECurrentTime" => DateTime.Now.ToString("HH.mm.ss"),
                var name => doc?.DynamicFields.LastOrDefault(p => p.Key == name).Value ?? m.Value,
            });
        }

        public void Report(ProgressMessage value) => Console.WriteLine("progress: " + value.Message);

        static void Print(string title, List<CEContentType> contentTypes)
        {
            Console.WriteLine(title + ":");
            foreach (var ct in contentTypes)
                Console.WriteLine("  " + (ct.Parent == null ? "" : ct.Parent.Name + " / ") + ct.Name
                    + (ct.AvailableFields?.Any() == true ? " [" + string.Join(", ", ct.AvailableFields) + "]" : ""));
        }

        static int Main(string[] args)
        {
            // && binds tighter than ||, so "classes RULE" is accepted with two arguments while
            // "export RULE" needs at least one file; "export r.xml" alone prints usage and exits
            // with 2.
            if (args.Length < 2 || !(args[0] == "classes" || args[0] == "export" && args.Length > 2))
            {
                Console.Error.WriteLine("usage: KcExportHost classes RULE | export RULE FILE...");
                return 2;
            }
            try
            {
                var rule = new XmlDocument();
                rule.Load(args[1]);
                // Both settings objects are read from the root's child elements named by their
                // full type names, with optional false.
                var auth = (AuthenticationSettings)new AuthenticationSettings().LoadFromXml(rule.DocumentElement[typeof(AuthenticationSettings).FullName], false);
                var settings = (ExportSettings)new ExportSettings().LoadFromXml(rule.DocumentElement[typeof(ExportSettings).FullName], false);
                // The handler answers every authentication lookup with the rule's one
                // AuthenticationSettings, whatever id is asked for.
                ExportSettings.GetKcAuthentication += id => auth;
                var host = new Program();
                using (var exporter = new KcExporter(host, 1, CancellationToken.None))
                {
                    // Returning inside the using block still disposes the exporter before the
                    // process exits.
                    if (args[0] == "classes")
                    {
                        exporter.LoginToRuntimeSession(auth.UserName, auth.PassWord);
                        Print("Batch classes", exporter.BatchClassesCached);
                        Print("Document classes", exporter.DocumentClassesCached);
                        Print("Form types", exporter.FormTypesCached);
                        Print("Folder classes", exporter.FolderClassesCached);
                        return 0;
                    }
                    // Each file becomes one document with a single medium and a FILENAME field, so
                    // a rule can use {FILENAME} in its field links.
                    foreach (var file in args.Skip(2))
                    {
                        var doc = new WorkflowDocument();
                        doc.Media.Add(new WorkflowMedia { FilePath = Path.GetFullPath(file) });
                        doc.DynamicFields.Add(new KeyValuePair<string, string>("FILENAME", Path.GetFileName(file)));
                        host.CurrentExportDocumentsAll.Add(doc);
                    }
                    exporter.Execute(host, settings, host);
                }
                // Last throws when Execute recorded no batch; the catch below turns that, like any
                // other failure, into exit code 1.
                var batch = (KcBatchStruct)host.BatchStructures.Last();
                Console.WriteLine("Batch " + batch.BatchId + " '" + batch.BatchName + "'");
                foreach (KcDocStruct doc in batch.StatsExportDocs)
                    Console.WriteLine("  document " + doc.DocumentId + ", form type " + (doc.FormType ?? "(none)") + ", " + doc.KcPageCount + " page(s)");
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Error: " + e.Message);
                return 1;
            }
        }
    }
}
