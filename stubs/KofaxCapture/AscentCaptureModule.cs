// Stand-in for Kofax Capture's import API (Kofax.AscentCaptureModule), the host program that the
// ExportWrapper drives; Kofax Capture cannot be had here. Only the members that ExportWrapper calls.
// One setting, the environment variable KOFAX_STANDIN_DIR, names its folder:
//   BatchClasses/*.xml  the published batch classes (AscentCaptureSetup, as Kofax Capture writes them)
//   Batches/<id>.xml    each closed batch, with its fields, folders, documents and pages
//   LastExternalID      the last external batch id handed out
// It has no user profiles, imports TIFF, JPEG, PNG and BMP files (one page a frame) and refuses any other file.
using ImageMagick;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Kofax.AscentCaptureModule
{
    public class ImportLogin
    {
        public bool EnableSecurityBoost { get; set; }
        /// <summary>
        /// In this stub RequiresLogin is fixed at false and Login ignores the user name and
        /// password, whereas Kofax Capture reports that a login is required and checks the
        /// credentials when user profiles are enabled.
        /// </summary>
        public bool RequiresLogin => false;

        public Application Login(string userName, string password)
        {
            string folder = Environment.GetEnvironmentVariable("KOFAX_STANDIN_DIR");
            if (string.IsNullOrEmpty(folder))
                throw new InvalidOperationException("KOFAX_STANDIN_DIR is not set");
            return new Application(folder);
        }
    }

    public class Application
    {
        private readonly string folder;

        public BatchClasses BatchClasses { get; }
        public Batch ActiveBatch { get; private set; }

        internal Application(string folder)
        {
            this.folder = folder;
            BatchClasses = new BatchClasses(Directory.GetFiles(Path.Combine(folder, "BatchClasses"), "*.xml").OrderBy(p => p));
        }

        public Batch CreateBatch(BatchClass batchClass, string name)
        {
            string counter = Path.Combine(folder, "LastExternalID");
            int externalId = (File.Exists(counter) ? int.Parse(File.ReadAllText(counter)) : 0) + 1;
            File.WriteAllText(counter, externalId.ToString());
            ActiveBatch = new Batch(batchClass, name, externalId);
            return ActiveBatch;
        }

        public void CloseBatch()
        {
            if (ActiveBatch == null)
                throw new InvalidOperationException("No batch is open");
            Directory.CreateDirectory(Path.Combine(folder, "Batches"));
            ActiveBatch.ToXml().Save(Path.Combine(folder, "Batches", ActiveBatch.ExternalID + ".xml"));
            ActiveBatch = null;
        }

        /// <summary>
        /// Here deleting only forgets the open batch, since nothing is written until CloseBatch;
        /// Kofax Capture removes the batch itself.
        /// </summary>
        public void DeleteBatch()
        {
            ActiveBatch = null;
        }
    }

    public class KfxCollection<T>
    {
        internal List<T> Items { get; } = new List<T>();
        public int Count => Items.Count;
        public T this[int index] => Items[index - 1];
    }

    public class BatchClasses : KfxCollection<BatchClass>
    {
        internal BatchClasses(IEnumerable<string> xmlFiles)
        {
            Items.AddRange(xmlFiles.Select(p => new BatchClass(p)));
        }

        public BatchClass this[string name] => Items.FirstOrDefault(p => p.Name == name);
    }

    public class BatchClass
    {
        internal XmlDocument Setup { get; } = new XmlDocument();
        public string XmlFile { get; }
        public string Name => Setup.SelectSingleNode("AscentCaptureSetup/BatchClasses/BatchClass").Attributes["Name"].Value;

        internal BatchClass(string xmlFile)
        {
            XmlFile = xmlFile;
            Setup.Load(xmlFile);
        }

        internal XmlNode Find(string path, Func<XmlNode, bool> match, string what)
        {
            return Setup.SelectNodes(path).Cast<XmlNode>().FirstOrDefault(match)
                ?? throw new ArgumentException(what + " does not exist in batch class '" + Name + "'");
        }
    }

    public class Field
    {
        public string Name { get; }
        public string Value { get; set; } = "";

        internal Field(string name)
        {
            Name = name;
        }
    }

    public class Fields : KfxCollection<Field>
    {
        internal Fields(XmlNodeList definitions)
        {
            if (definitions != null)
                Items.AddRange(definitions.Cast<XmlNode>().Select(p => new Field(p.Attributes["Name"].Value)));
        }

        public Field this[string name] => Items.FirstOrDefault(p => p.Name == name);

        internal IEnumerable<XElement> ToXml(string element)
        {
            return Items.Select(p => new XElement(element, new XAttribute("Name", p.Name), new XAttribute("Value", p.Value ?? "")));
        }
    }

    public class Page
    {
        public string File { get; }
        public int Frame { get; }

        internal Page(string file, int frame)
        {
            File = file;
            Frame = frame;
        }

        internal XElement ToXml()
        {
            return new XElement("Page", new XAttribute("File", File), new XAttribute("Frame", Frame));
        }
    }

    public class Pages : KfxCollection<Page>
    {
    }

    public class Document
    {
        private readonly Batch batch;
        internal Folder Folder { get; }
        public string FormType { get; }
        public Fields IndexFields { get; }
        public Pages Pages { get; } = new Pages();
        public int PageCount => Pages.Count;

        internal Document(Batch batch, Folder folder, string formType, Fields indexFields)
        {
            this.batch = batch;
            Folder = folder;
            FormType = formType;
            IndexFields = indexFields;
        }

        /// <summary>
        /// Moves a loose page of the batch to the end of this document
        /// </summary>
        public void AddPage(Page page)
        {
            batch.LoosePages.Items.Remove(page);
            Pages.Items.Add(page);
        }

        internal XElement ToXml()
        {
            return new XElement("Document", FormType == null ? null : new XAttribute("FormType", FormType),
                IndexFields.ToXml("IndexField"), Pages.Items.Select(p => p.ToXml()));
        }
    }

    public class Folder
    {
        public int ID { get; }
        public string FolderClass { get; }
        public Fields IndexFields { get; }
        public KfxCollection<Document> Documents { get; } = new KfxCollection<Document>();

        internal Folder(int id, string folderClass, Fields indexFields)
        {
            ID = id;
            FolderClass = folderClass;
            IndexFields = indexFields;
        }

        internal XElement ToXml()
        {
            return new XElement("Folder", new XAttribute("ID", ID), new XAttribute("FolderClass", FolderClass),
                IndexFields.ToXml("IndexField"), Documents.Items.Select(p => p.ToXml()));
        }
    }

    public class Batch
    {
        private static readonly MagickFormat[] imageFormats = { MagickFormat.Tiff, MagickFormat.Jpeg, MagickFormat.Png, MagickFormat.Bmp, MagickFormat.Bmp3 };
        private readonly BatchClass batchClass;
        private int lastFolderId;

        public string Name { get; }
        public int ExternalID { get; }
        public string Description { get; set; }
        public int Priority { get; set; }
        public bool EnableAutomaticSeparationAndFormID { get; set; }
        public Fields BatchFields { get; }
        public KfxCollection<Folder> Folders { get; } = new KfxCollection<Folder>();
        public KfxCollection<Document> Documents { get; } = new KfxCollection<Document>();
        public Pages LoosePages { get; } = new Pages();
        public int FolderCount => Folders.Count;
        public int DocumentCount => Documents.Count;

        internal Batch(BatchClass batchClass, string name, int externalId)
        {
            this.batchClass = batchClass;
            Name = name;
            ExternalID = externalId;
            BatchFields = new Fields(batchClass.Setup.SelectNodes("AscentCaptureSetup/BatchClasses/BatchClass/BatchFieldDefinitions/BatchFieldDefinition"));
        }

        /// <summary>
        /// Imports an image file as loose pages, one a frame
        /// </summary>
        public Pages ImportFile(string file)
        {
            var frames = MagickImageInfo.ReadCollection(file).ToList();
            if (frames.Any(p => !imageFormats.Contains(p.Format)))
                throw new ArgumentException("File type is not supported: " + file);
            var pages = new Pages();
            for (int i = 1; i <= frames.Count; i++)
                pages.Items.Add(new Page(file, i));
            LoosePages.Items.AddRange(pages.Items);
            return pages;
        }

        public Folder CreateFolder(string folderClass)
        {
            XmlNode node = batchClass.Find("AscentCaptureSetup/FolderClasses/FolderClass", p => p.Attributes["Name"].Value == folderClass,
                "Folder class '" + folderClass + "'");
            var folder = new Folder(++lastFolderId, folderClass, new Fields(node.SelectNodes("IndexFieldDefinitions/IndexFieldDefinition")));
            Folders.Items.Add(folder);
            return folder;
        }

        /// <summary>
        /// Creates a document of a form type (null: unclassified) in a folder, or in the batch where folder is null
        /// </summary>
        public Document CreateDocument(string formType, Folder folder)
        {
            XmlNode docClass = formType == null ? null : batchClass.Find("AscentCaptureSetup/DocumentClasses/DocumentClass",
                p => p.SelectNodes("FormTypes/FormType").Cast<XmlNode>().Any(f => f.Attributes["Name"].Value == formType), "Form type '" + formType + "'");
            var document = new Document(this, folder, formType, new Fields(docClass?.SelectNodes("IndexFieldDefinitions/IndexFieldDefinition")));
            Documents.Items.Add(document);
            folder?.Documents.Items.Add(document);
            return document;
        }

        public void DeleteDocument(Document document)
        {
            Documents.Items.Remove(document);
            document.Folder?.Documents.Items.Remove(document);
        }

        public void DeleteFolder(Folder folder)
        {
            Folders.Items.Remove(folder);
            Documents.Items.RemoveAll(p => p.Folder == folder);
        }

        public void DeletePage(Page page)
        {
            LoosePages.Items.Remove(page);
        }

        internal XElement ToXml()
        {
            return new XElement("Batch", new XAttribute("ExternalID", ExternalID), new XAttribute("Name", Name ?? ""),
                new XAttribute("BatchClass", batchClass.Name), new XAttribute("Description", Description ?? ""),
                new XAttribute("Priority", Priority), new XAttribute("EnableAutomaticSeparationAndFormID", EnableAutomaticSeparationAndFormID),
                BatchFields.ToXml("BatchField"), Folders.Items.Select(p => p.ToXml()),
                Documents.Items.Where(p => p.Folder == null).Select(p => p.ToXml()),
                new XElement("LoosePages", LoosePages.Items.Select(p => p.ToXml())));
        }
    }
}
