/*
 * Data passed between the workflow engine and its activities: progress messages; field links that
 * pair a destination field name with placeholder text; documents with their media files and
 * dynamic fields; and records of exported batches and documents. FieldLink saves and loads itself
 * as an element with Name and Value children. StatsExportBatch is abstract, and subclasses such as
 * KcBatchStruct add their own fields and the by-name field access.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace CECommon.Structures
{
    public enum ProgressTypes
    {
        Information,
        Warning,
        Error,
    }

    /// <summary>
    /// A progress line that an activity reports to the workflow engine
    /// </summary>
    public record ProgressMessage(string Message, int ProcessId = 0, ProgressTypes ProgressType = ProgressTypes.Information)
    {
        public Exception Exception { get; init; }

        /// <summary>
        /// Messages built with an exception are always typed Error with process id 0, while the
        /// primary constructor leaves Exception null.
        /// </summary>
        public ProgressMessage(string Message, Exception Exception) : this(Message, 0, ProgressTypes.Error)
        {
            this.Exception = Exception;
        }
    }

    /// <summary>
    /// Links a field of the destination to a text with {FIELD} placeholders
    /// </summary>
    [Serializable]
    public class FieldLink
    {
        public string Name { get; set; }
        public string Value { get; set; }

        /// <summary>
        /// Used before LoadFromXml, which fills both properties.
        /// </summary>
        public FieldLink()
        {
        }

        public FieldLink(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xn = xml.CreateElement(nameof(FieldLink));

            XmlElement e = xml.CreateElement(nameof(Name));
            e.InnerText = Name;
            xn.AppendChild(e);

            e = xml.CreateElement(nameof(Value));
            e.InnerText = Value;
            xn.AppendChild(e);
            return xn;
        }

        /// <summary>
        /// With optional true, a missing Name or Value element leaves that property null instead of
        /// throwing.
        /// </summary>
        public FieldLink LoadFromXml(XmlNode xn, bool optional)
        {
            Name = SettingsLoader.LoadString(xn, nameof(Name), optional);
            Value = SettingsLoader.LoadString(xn, nameof(Value), optional);
            return this;
        }
    }

    /// <summary>
    /// A document of the processed message, with the files of its media
    /// </summary>
    [Serializable]
    public class WorkflowDocument
    {
        /// <summary>
        /// A list, not a dictionary, so a key may appear more than once; the example host's
        /// ConvertText uses the last value for a key.
        /// </summary>
        public List<KeyValuePair<string, string>> DynamicFields { get; set; } = new List<KeyValuePair<string, string>>();
        public List<WorkflowMedia> Media { get; set; } = new List<WorkflowMedia>();
        public List<string> ExtractionResults { get; set; }
        public List<string> DocumentTypes { get; set; }
    }

    [Serializable]
    public class WorkflowMedia
    {
        public string FilePath { get; set; }
        /// <summary>
        /// ValidationPages, ClassifierResults and OcrResults start as null, unlike RemovedPages, so
        /// readers must check them.
        /// </summary>
        public List<int> ValidationPages { get; set; }
        public List<string> ClassifierResults { get; set; }
        public List<string> OcrResults { get; set; }
        public List<int> RemovedPages { get; set; } = new List<int>();
    }

    /// <summary>
    /// A document as it was exported
    /// </summary>
    [Serializable]
    public class StatsExportDoc
    {
        public int ExportId { get; set; }
        public string ExportClass { get; set; }
        public string ExportSubClass { get; set; }
        public string PageNote { get; set; }
        public WorkflowDocument WorkflowDocument { get; set; }

        public StatsExportDoc()
        {
        }

        public StatsExportDoc(WorkflowDocument doc)
        {
            WorkflowDocument = doc;
        }
    }

    /// <summary>
    /// A batch as it was exported, with its documents
    /// </summary>
    [Serializable]
    public abstract class StatsExportBatch
    {
        public string ExportClass { get; set; }
        public string ExportName { get; set; }
        public int ExportId { get; set; }
        /// <summary>
        /// StatsExportDocs starts empty, but StatsExportDocsList starts null.
        /// </summary>
        public List<StatsExportDoc> StatsExportDocs { get; set; } = new List<StatsExportDoc>();
        public List<StatsExportDoc> StatsExportDocsList { get; set; }

        protected abstract object GetFieldValue(string fieldName);
        protected abstract void SetFieldValue(string fieldName, string value);
    }
}
