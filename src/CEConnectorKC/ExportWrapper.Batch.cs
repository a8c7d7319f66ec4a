/*
 * Builds a Kofax Capture batch from an exported batch structure through the import application
 * m_oApp. CreateBatch must run first: it stores the new batch in activeBatch, on which
 * CreateFolder, CreateDocument, AddLoosePages and SetFields all act. Documents take their pages
 * from ImportPages and record their batch document number and page position in the structures,
 * which SetFields later uses to find each document and write its index fields from field links.
 * Failures are raised as connector-specific exceptions that carry the Kofax message.
 */
using CECommon.Structures;
using CEConnectorKC.Exceptions;
using CEConnectorKC.Settings;
using CEConnectorKC.Structures;
using Newtonsoft.Json;

namespace CEConnectorKC
{
    partial class ExportWrapper
    {
        // The settings KcExporter writes and reads with, on the other end of the pipes
        private static readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings()
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
            PreserveReferencesHandling = PreserveReferencesHandling.Objects,
            DefaultValueHandling = DefaultValueHandling.Ignore,
            ContractResolver = new CECommon.WritablePropertiesOnlyResolver(),
            TypeNameHandling = TypeNameHandling.Auto,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
        };

        /// <summary>
        /// An unknown class name throws before anything is created. activeBatch is assigned before
        /// its properties are set, so after a KofaxCreateObjectException it can already hold the
        /// new batch. The class object is released in finally either way, and the batch's external
        /// id is returned.
        /// </summary>
        private int CreateBatch(KcBatchStruct batchStruct)
        {
            Kofax.AscentCaptureModule.BatchClass batchClass = m_oApp.BatchClasses[batchStruct.BatchClass];
            if (batchClass == null)
            {
                throw new KofaxObjectDoesntExistException("Batch class '" + batchStruct.BatchClass + "' does not exist");
            }
            SendText("Creating batch '" + batchStruct.BatchName + "' of batchclass '" + batchStruct.BatchClass + "'");
            try
            {
                activeBatch = m_oApp.CreateBatch(batchClass, batchStruct.BatchName);
                activeBatch.Description = batchStruct.BatchDescription;
                activeBatch.Priority = batchStruct.Priority;
                activeBatch.EnableAutomaticSeparationAndFormID = batchStruct.EnableAutomaticSepAndFormId;
            }
            catch (Exception e)
            {
                throw new KofaxCreateObjectException("Batch '" + batchStruct.BatchName + "' cannot be created. Message: " + e.Message);
            }
            finally
            {
                Marshal.FinalReleaseComObject(batchClass);
                batchClass = null;
            }
            return activeBatch.ExternalID;
        }

        /// <summary>
        /// Any failure, such as a folder class missing from the batch class, is rethrown as
        /// KofaxObjectDoesntExistException with the original message; the caller owns the returned
        /// folder.
        /// </summary>
        private Kofax.AscentCaptureModule.Folder CreateFolder(string folderClass)
        {
            SendText("Creating folder of folderclass '" + folderClass + "'");
            try
            {
                return activeBatch.CreateFolder(folderClass);
            }
            catch (Exception e)
            {
                throw new KofaxObjectDoesntExistException(e.Message);
            }
        }

        /// <summary>
        /// All given documents share one form type and folder. DocumentCount read right after
        /// creation is the new document's 1-based number in the batch, which SetFields later uses
        /// to fetch it. PageIndex is one past the pages already recorded in KcPageCount across the
        /// batch's documents: after documents of 3 and 2 pages, it is 6.
        /// </summary>
        private void CreateDocument(string formType, List<StatsExportDoc> docs, Kofax.AscentCaptureModule.Folder folder, KcBatchStruct batchStruct)
        {
            foreach (KcDocStruct doc in docs)
            {
                SendText("Creating document" + (formType == null ? "" : " of formtype '" + formType + "'"));
                Kofax.AscentCaptureModule.Document kcDoc = activeBatch.CreateDocument(formType, folder);
                batchStruct.KCDocuments.Add(activeBatch.DocumentCount);
                doc.DocumentId = activeBatch.DocumentCount;
                doc.PageIndex = batchStruct.StatsExportDocs.OfType<KcDocStruct>().Sum(p => p.KcPageCount) + 1;
                foreach (string file in doc.WorkflowDocument.Media.Select(p => p.FilePath))
                {
                    SendText("\tImporting file '" + file + "'");
                    int pageCount = 0;
                    // ImportPages is asked for pages to be attached; each page is moved into the
                    // document and released at once, and the collection is released after its
                    // Count is added.
                    foreach (Kofax.AscentCaptureModule.Pages pages in ImportPages(doc, file, true))
                    {
                        for (int i = 1; i <= pages.Count; i++)
                        {
                            Kofax.AscentCaptureModule.Page page = pages[i];
                            kcDoc.AddPage(page);
                            Marshal.FinalReleaseComObject(page);
                        }
                        pageCount += pages.Count;
                        Marshal.FinalReleaseComObject(pages);
                    }
                    // A file that yields no pages stops the whole call; documents and pages
                    // created before it stay in the batch.
                    if (pageCount == 0)
                    {
                        throw new KofaxImportFileException("No pages were imported from file '" + file + "'", doc);
                    }
                }
                // Read from the document after all of its files, so it counts every page it holds.
                doc.KcPageCount = kcDoc.PageCount;
                Marshal.FinalReleaseComObject(kcDoc);
                kcDoc = null;
            }
        }

        /// <summary>
        /// Pages are imported without a document, and the collections are only released. The new
        /// loose pages are taken to be those appended after countBefore: with 4 loose pages before
        /// and a 3-page file, numbers 5, 6 and 7 are recorded.
        /// </summary>
        private void AddLoosePages(List<StatsExportDoc> docs, KcBatchStruct batchStruct)
        {
            foreach (StatsExportDoc doc in docs)
            {
                foreach (string file in doc.WorkflowDocument.Media.Select(p => p.FilePath))
                {
                    SendText("\tImporting file '" + file + "' as loose pages");
                    int countBefore = activeBatch.LoosePages.Count;
                    foreach (Kofax.AscentCaptureModule.Pages pages in ImportPages(doc, file, false))
                    {
                        Marshal.FinalReleaseComObject(pages);
                    }
                    for (int i = countBefore + 1; i <= activeBatch.LoosePages.Count; i++)
                    {
                        batchStruct.KCLoosePages.Add(i);
                    }
                }
            }
        }

        /// <summary>
        /// Folder fields go only to the batch's last folder, and only when a folder class is
        /// configured; document fields are written per document through the DocumentId recorded by
        /// CreateDocument. On any error the message is sent, DeleteCurrentBatchItemsAndClose runs,
        /// and the same exception is rethrown with its stack.
        /// </summary>
        private string SetFields(KcBatchStruct batchStruct, ExportSettings settings)
        {
            try
            {
                SendText("Setting fields of batch '" + activeBatch.Name + "'");
                SetFieldValues(activeBatch.BatchFields, batchStruct.Fields, "batch class '" + batchStruct.BatchClass + "'");
                if (settings.FolderClass != null)
                {
                    Kofax.AscentCaptureModule.Folder folder = activeBatch.Folders[activeBatch.FolderCount];
                    SetFieldValues(folder.IndexFields, batchStruct.FieldsFolder, "folder class '" + settings.FolderClass.Name + "'");
                    Marshal.FinalReleaseComObject(folder);
                    folder = null;
                }
                if (settings.DocumentClass != null)
                {
                    foreach (KcDocStruct doc in batchStruct.StatsExportDocs)
                    {
                        Kofax.AscentCaptureModule.Document kcDoc = activeBatch.Documents[doc.DocumentId];
                        SetFieldValues(kcDoc.IndexFields, doc.Fields, "document class '" + settings.DocumentClass.Name + "'");
                        Marshal.FinalReleaseComObject(kcDoc);
                        kcDoc = null;
                    }
                }
            }
            catch (Exception e)
            {
                SendText(e.Message);
                DeleteCurrentBatchItemsAndClose(batchStruct);
                throw;
            }
            return "OK";
        }

        /// <summary>
        /// Links are applied in order, so when a name is missing the earlier fields are already set
        /// as KofaxMismatchedFieldException is thrown; the collection is released after the last
        /// link.
        /// </summary>
        private void SetFieldValues(Kofax.AscentCaptureModule.Fields fields, List<FieldLink> fieldLinks, string className)
        {
            foreach (FieldLink fieldLink in fieldLinks)
            {
                Kofax.AscentCaptureModule.Field field = fields[fieldLink.Name];
                if (field == null)
                {
                    throw new KofaxMismatchedFieldException("Field '" + fieldLink.Name + "' does not exist in " + className);
                }
                SendText("\tSetting field '" + fieldLink.Name + "' to '" + fieldLink.Value + "'");
                field.Value = fieldLink.Value;
                Marshal.FinalReleaseComObject(field);
            }
            Marshal.FinalReleaseComObject(fields);
        }
    }
}
