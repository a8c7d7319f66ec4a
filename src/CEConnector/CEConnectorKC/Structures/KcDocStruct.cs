/*
 * Extends StatsExportDoc with document data for this connector, exposing the base export fields
 * under document-oriented names and copying the document id into the wrapped workflow document's
 * dynamic fields.
 */
using CECommon;
using CECommon.Structures;
using System;
using System.Collections.Generic;

namespace CEConnectorKC.Structures
{
    [Serializable]
    public class KcDocStruct : StatsExportDoc
    {
        private List<FieldLink> fields = new List<FieldLink>();

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public int DocumentId
        {
            get { return ExportId; }
            set
            {
                ExportId = value;
                // Each set appends another KCDOCUMENTID pair; if WorkflowDocument or its
                // DynamicFields list is null, only ExportId changes and no pair is recorded.
                WorkflowDocument?.DynamicFields?.Add(new KeyValuePair<string, string>("KCDOCUMENTID", value.ToString()));
            }
        }

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string DocumentClass { get => ExportClass; set => ExportClass = value; }

        /// <summary>
        /// FormType shares its storage with ExportSubClass, so setting one changes the other.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string FormType { get => ExportSubClass; set => ExportSubClass = value; }

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public List<FieldLink> Fields { get { return fields; } set { fields = value; } }

        public KcDocStruct() : base() { }
        public KcDocStruct(WorkflowDocument doc) : base(doc) { }

        public int KcPageCount { get; set; }
        public int PageIndex { get; set; }
    }
}
