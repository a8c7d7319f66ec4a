/*
 * Plays the workflow engine for the tests: it is the document process, the field populator and the
 * progress sink handed to KcExporter, and it answers ExportSettings' authentication lookup. The
 * constructor copies the sample folder into a fresh temp folder, points KOFAX_STANDIN_DIR at it
 * and subscribes to the static GetKcAuthentication event, and Dispose undoes all three. The
 * environment variable and the event are both process-wide, which is why test parallelization is
 * disabled for the assembly.
 */
using CECommon.Interfaces;
using CECommon.Structures;
using CEConnectorKC.Settings;
using ImageMagick;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CEConnectorKC.Tests
{
    /// <summary>
    /// Does the workflow engine's part: a document process over the test's files, a field populator,
    /// the progress sink and the authentication lookup; and gives each test its own copy of the
    /// Kofax Capture stand-in's sample folder in KOFAX_STANDIN_DIR.
    /// </summary>
    public sealed class TestHost : IDocumentProcess, IFieldPopulator, IProgress<ProgressMessage>, IDisposable
    {
        public List<StatsExportBatch> BatchStructures { get; } = new List<StatsExportBatch>();
        public List<WorkflowDocument> CurrentExportDocumentsAll { get; } = new List<WorkflowDocument>();
        public WorkflowDocument SelectedDocument { get; set; }
        public List<ProgressMessage> Messages { get; } = new List<ProgressMessage>();
        /// <summary>
        /// A new GUID for each host keeps each test's files and registry data apart.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "kcstandin-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Returned for every settings id that is looked up.
        /// </summary>
        private readonly AuthenticationSettings authentication = new AuthenticationSettings { UserName = "operator", PassWord = "secret" };

        public TestHost()
        {
            // The sample tree is copied file by file with its relative paths, so a test can change
            // its copy freely.
            foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "sample"), "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(Folder, Path.GetRelativePath(Path.Combine(AppContext.BaseDirectory, "sample"), file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            Environment.SetEnvironmentVariable("KOFAX_STANDIN_DIR", Folder);
            ExportSettings.GetKcAuthentication += Authentication;
        }

        private AuthenticationSettings Authentication(Guid id) => authentication;

        public string ConvertText(string text, IDocumentProcess docProcess)
        {
            var doc = docProcess.SelectedDocument ?? docProcess.CurrentExportDocumentsAll.FirstOrDefault();
            // Each {WORD} takes the last value under that key in the selected, or else the first,
            // document; an unknown key, or no document, leaves the placeholder as written, so
            // "Scans {NAME}" with NAME Morning gives "Scans Morning".
            return Regex.Replace(text, @"\{(\w+)\}", m => doc?.DynamicFields.LastOrDefault(p => p.Key == m.Groups[1].Value).Value ?? m.Value);
        }

        public void Report(ProgressMessage value) => Messages.Add(value);

        public WorkflowDocument AddDocument(string file, params (string Key, string Value)[] fields)
        {
            var doc = new WorkflowDocument();
            doc.Media.Add(new WorkflowMedia { FilePath = file });
            doc.DynamicFields.AddRange(fields.Select(p => new KeyValuePair<string, string>(p.Key, p.Value)));
            CurrentExportDocumentsAll.Add(doc);
            return doc;
        }

        /// <summary>
        /// Writes an image file, or a PDF, with a page a colour
        /// </summary>
        public string MakeFile(string name, params string[] colours)
        {
            // Each colour becomes one 40 by 60 page, and the file's extension picks the format, so
            // a .tif or .pdf gets one frame or page per colour.
            var path = Path.Combine(Folder, name);
            using (var pages = new MagickImageCollection())
            {
                foreach (var colour in colours)
                    pages.Add(new MagickImage(new MagickColor(colour), 40, 60));
                pages.Write(path);
            }
            return path;
        }

        public bool Execute(ExportSettings settings)
        {
            // A new exporter for each call, with this host in all three engine roles.
            return new KcExporter(this, 1, CancellationToken.None).Execute(this, settings, this);
        }

        /// <summary>
        /// Lists the batch files under Batches, or none when that folder was never created.
        /// </summary>
        public string[] FiledBatches => Directory.Exists(Path.Combine(Folder, "Batches")) ? Directory.GetFiles(Path.Combine(Folder, "Batches")) : new string[0];

        public void Dispose()
        {
            // Unsubscribing keeps a disposed host from answering lookups for a later test's
            // exporter.
            ExportSettings.GetKcAuthentication -= Authentication;
            Environment.SetEnvironmentVariable("KOFAX_STANDIN_DIR", null);
            Directory.Delete(Folder, true);
        }
    }
}
