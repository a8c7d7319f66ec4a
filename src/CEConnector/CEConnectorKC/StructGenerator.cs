/*
 * Builds the local KcBatchStruct that KcExporter sends to the helper. The batch holds one
 * KcDocStruct per export document of the process, each tagged with a document class and form type
 * or left untagged, plus batch values and field links whose text comes from the field populator.
 * The batch is added to docProcess.BatchStructures as soon as it is created. Document-level field
 * values are converted with each document set in turn as docProcess.SelectedDocument.
 */
using CECommon.Structures;
using CECommon.Interfaces;
using System;
using CEConnectorKC.Structures;
using CEConnectorKC.Settings;
using CECommon;

namespace CEConnectorKC
{
    /// <summary>
    /// Responsible for generating the batch structure for export
    /// </summary>
    class StructGenerator
    {
        private IProgress<ProgressMessage> progress;
        private int processId;
        private System.Threading.CancellationToken ct;

        public StructGenerator(IProgress<ProgressMessage> progress, int processId, System.Threading.CancellationToken ct)
        {
            this.progress = progress;
            this.processId = processId;
            this.ct = ct;
        }

        /// <summary>
        /// Requires exportSettings.BatchClass and BatchNameFormat to be non-null.
        /// </summary>
        public KcBatchStruct GenerateBatchStruct(IDocumentProcess docProcess, ExportSettings exportSettings,
            IFieldPopulator pop)
        {
            var batch = new KcBatchStruct();
            docProcess.BatchStructures.Add(batch);
            // With no document class, the documents go in untagged as loose pages; otherwise
            // ImportWithDocument decides the tags.
            if (exportSettings.DocumentClass == null)
                ImportAsLoosePages(docProcess, batch);
            else
                ImportWithDocument(docProcess, batch, exportSettings);

            batch.BatchClass = exportSettings.BatchClass.Name;
            batch.BatchName = pop.ConvertText(exportSettings.BatchNameFormat, docProcess);
            // The format is upper-cased before the date and time tokens are removed, so removal
            // ignores case but the rest is converted in upper case. Example:
            // "Scan_{CeCurrentDate}" becomes "SCAN_" before ConvertText.
            batch.BatchNameNoCurrentDateTime =
                pop.ConvertText(exportSettings.BatchNameFormat.ToUpper().Replace("{CECURRENTDATE}", "")
                .Replace("{CECURRENTTIME}", ""), docProcess);
            batch.BatchDescription = pop.ConvertText(exportSettings.BatchDescription, docProcess);
            batch.Priority = exportSettings.BatchPriority;
            batch.EnableAutomaticSepAndFormId = exportSettings.EnableAutomaticSeparationAndFormId;
            AddFieldLinks(batch, exportSettings, pop, docProcess);
            return batch;
        }

        private void ImportAsLoosePages(IDocumentProcess docProcess, KcBatchStruct batch)
        {
            foreach (var page in docProcess.CurrentExportDocumentsAll)
                batch.StatsExportDocs.Add(GeneratePageStruct(page, null, null));
        }

        /// <summary>
        /// Both names are set only when the document class and the form type each have a non-empty
        /// name; if either is missing, every document gets null for both.
        /// </summary>
        private void ImportWithDocument(IDocumentProcess docProcess, KcBatchStruct batch, ExportSettings exportSettings)
        {
            String docClassName = null;
            String formTypeName = null;
            if (exportSettings.DocumentClass != null && !String.IsNullOrEmpty(exportSettings.DocumentClass.Name)
                && exportSettings.FormType != null && !String.IsNullOrEmpty(exportSettings.FormType.Name))
            {
                docClassName = exportSettings.DocumentClass.Name;
                formTypeName = exportSettings.FormType.Name;
            }
            foreach (var item in docProcess.CurrentExportDocumentsAll)
                batch.StatsExportDocs.Add(GeneratePageStruct(item, docClassName, formTypeName));
        }

        private KcDocStruct GeneratePageStruct(WorkflowDocument doc, string docClass, string formType)
        {
            return new KcDocStruct(doc)
            {
                DocumentClass = docClass,
                FormType = formType
            };
        }

        /// <summary>
        /// Add all field links to KcBatchStruct and its document structures
        /// </summary>
        /// <param name="batch"></param>
        /// <param name="exportSettings"></param>
        private void AddFieldLinks(KcBatchStruct batch, ExportSettings exportSettings, IFieldPopulator pop,
            IDocumentProcess docProcess)
        {
            // Batch and folder links are converted once against the whole process; document links
            // are converted once per document.
            foreach (var item in exportSettings.BatchClass.FieldLinks)
                batch.Fields.Add(new FieldLink(item.Name, pop.ConvertText(item.Value, docProcess)));
            if (exportSettings.FolderClass != null)
                foreach (var item in exportSettings.FolderClass.FieldLinks)
                    batch.FieldsFolder.Add(new FieldLink(item.Name, pop.ConvertText(item.Value, docProcess)));
            if (exportSettings.DocumentClass != null)
                foreach (var item in exportSettings.DocumentClass.FieldLinks)
                {
                    foreach (var d in batch.StatsExportDocs)
                    {
                        // SelectedDocument is set around each conversion so the populator sees the
                        // current document, and it is reset to null afterwards.
                        docProcess.SelectedDocument = d.WorkflowDocument;
                        (d as KcDocStruct).Fields.Add(new FieldLink(item.Name, pop.ConvertText(item.Value, docProcess)));
                        docProcess.SelectedDocument = null;
                    }
                }
        }
    }
}
