/*
 * Holds batch-level export data on top of StatsExportBatch and mirrors selected batch values into
 * the dynamic field list of each child document. The class, name and id setters first write to the
 * base Export properties. They then append a key/value pair to every entry of StatsExportDocs, and
 * GetFieldValue reads those pairs back from the first document. Values are copied only when a
 * setter runs, so documents must already be in StatsExportDocs to receive them.
 */
using CECommon.Structures;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CEConnectorKC.Structures
{
    [Serializable]
    public class KcBatchStruct : StatsExportBatch
    {
        private List<FieldLink> fields = new List<FieldLink>();
        private List<FieldLink> fieldsFolder = new List<FieldLink>();

        public KcBatchStruct() : base()
        {
        }
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string BatchClass
        {
            get
            {
                return ExportClass;
            }
            set
            {
                ExportClass = value;
                // Appends a KCBATCHCLASS pair to each document; earlier pairs stay in the list,
                // and readers take the last one.
                SetFieldValue("KCBATCHCLASS", value);
            }
        }
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string BatchName
        {
            get { return ExportName; }
            set
            {
                // When a name was already set, each document's last KCBATCHNAME pair is removed
                // first so repeated renames do not pile up entries; Last throws if a document has
                // no such key, so every document must hold the earlier pair.
                if (!String.IsNullOrEmpty(ExportName))
                    foreach (var d in StatsExportDocs)
                        d.WorkflowDocument.DynamicFields.Remove(d.WorkflowDocument.DynamicFields.Last(p => p.Key.Equals("KCBATCHNAME")));
                ExportName = value; SetFieldValue("KCBATCHNAME", value);
            }
        }
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string BatchNameNoCurrentDateTime { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public bool KCIsNewBatch { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public int BatchId
        {
            get { return ExportId; }
            // The id is stored as its decimal text, for example 42 becomes "42".
            set { ExportId = value; SetFieldValue("KCBATCHID", value.ToString()); }
        }
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public bool EnableAutomaticSepAndFormId { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string BatchDescription { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public List<FieldLink> Fields { get { return fields; } set { fields = value; } }
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public List<FieldLink> FieldsFolder { get { return fieldsFolder; } set { fieldsFolder = value; } }
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public int Priority { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public List<Int32> KCDocuments { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public List<Int32> KCFolders { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public List<Int32> KCLoosePages { get; set; }

        protected override object GetFieldValue(string fieldName)
        {
            try
            {
                // With no documents the method skips this block and throws the "Invalid batch
                // structure" exception.
                if (StatsExportDocs.Count > 0)
                {
                    // LastOrDefault picks the newest value for the key; a missing key yields a
                    // default pair whose Value is null, so null is returned rather than an
                    // exception.
                    var field = StatsExportDocs.First().WorkflowDocument.DynamicFields.LastOrDefault(p => p.Key.Equals(fieldName));
                    return field.Value;
                }
            }
            catch (Exception)
            {
                // Exceptions from the lookup, such as one caused by a null DynamicFields list, are
                // replaced by this message, and the original exception is not kept.
                throw new Exception("Dynamic field '" + fieldName + "' does not exist");
            }
            throw new Exception("Invalid batch structure");
        }

        protected override void SetFieldValue(string fieldName, string value)
        {
            foreach (var s in StatsExportDocs)
            {
                // The list is created lazily, and pairs are appended rather than replaced; with no
                // documents nothing is stored.
                if (s.WorkflowDocument.DynamicFields == null)
                    s.WorkflowDocument.DynamicFields = new List<KeyValuePair<string, string>>();
                s.WorkflowDocument.DynamicFields.Add(new KeyValuePair<string, string>(fieldName, value));
            }
        }
    }
}
