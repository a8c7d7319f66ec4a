using CECommon.Settings;
using CECommon.Structures;
using System.Collections.Generic;
using System.Xml;

namespace CECommon.Interfaces
{
    /// <summary>
    /// An activity that the workflow engine runs for a rule
    /// </summary>
    public interface IActivity
    {
        bool Execute(IDocumentProcess docProcess, SettingsProfile settings, IFieldPopulator pop);
    }

    /// <summary>
    /// The message that an activity processes, handed in by the workflow engine
    /// </summary>
    public interface IDocumentProcess
    {
        List<StatsExportBatch> BatchStructures { get; }
        List<WorkflowDocument> CurrentExportDocumentsAll { get; }
        WorkflowDocument SelectedDocument { get; set; }
    }

    /// <summary>
    /// Fills the {FIELD} placeholders of a text, handed in by the workflow engine
    /// </summary>
    public interface IFieldPopulator
    {
        string ConvertText(string text, IDocumentProcess docProcess);
    }

    public interface ISettingsObject
    {
        XmlElement SaveToXml(XmlDocument xml);
        ISettingsObject LoadFromXml(XmlNode xn, bool optional);
    }

    public interface ICEContentType
    {
        string Name { get; set; }
        List<FieldLink> FieldLinks { get; set; }
        XmlElement SaveToXml(XmlDocument xml, string type);
    }

    public interface IExportSettings
    {
    }

    public interface IExportDestination
    {
    }

    public interface IValidate
    {
    }

    public interface IMigrate
    {
    }

    public enum DestinationTypes
    {
    }

    public class ValidateResult
    {
        public string Message { get; set; }

        public ValidateResult(string message)
        {
            Message = message;
        }
    }
}
