/*
 * Represents a named capture class together with its field links. It can be written to and read
 * back from an XML element whose tag is chosen by the caller, which lets one class serve batch,
 * document, folder and form-type entries. Loading and saving are symmetrical, except that links
 * with empty values are dropped on save.
 */
using CECommon.Interfaces;
using CECommon.Structures;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace CEConnectorKC.Settings
{
    [Serializable]
    public class CEContentType : ICEContentType, IValidate
    {
        /// <summary>
        /// ContentTypeId, Id and Parent are not touched by the XML methods, so they survive only in
        /// memory.
        /// </summary>
        public string ContentTypeId { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public ICEContentType Parent { get; set; }
        public List<FieldLink> FieldLinks { get; set; }
        public List<string> AvailableFields { get; set; } //Not saved

        /// <summary>
        /// FieldLinks is created in both constructors, so LoadFromXml and SaveToXml can use it
        /// without a null check.
        /// </summary>
        public CEContentType()
        {
            FieldLinks = new List<FieldLink>();
        }

        public CEContentType(string name)
        {
            FieldLinks = new List<FieldLink>();
            Name = name;
        }

        /// <summary>
        /// Reads from the child element named by type, so one XML parent can hold several content
        /// types, e.g. BatchClass and FormType.
        /// </summary>
        public ICEContentType LoadFromXml(XmlNode xnMain, bool optional, string type)
        {
            XmlNode xn = xnMain.SelectSingleNode(type);
            // A missing element yields null rather than an empty object, which callers treat as
            // "not configured".
            if (xn == null)
                return null;

            Name = CECommon.SettingsLoader.LoadString(xn, "Name", optional);

            try
            {
                XmlNode FieldLinksNode = xn.SelectSingleNode("FieldLinks");
                if (FieldLinksNode != null)
                    foreach (XmlNode FieldLinkNode in FieldLinksNode.ChildNodes)
                    {
                        FieldLink fl = new FieldLink();
                        FieldLinks.Add(fl.LoadFromXml(FieldLinkNode, optional));
                    }

            }
            catch (Exception)
            {
                // When optional is true, a field-link error is swallowed; any links added before
                // the failure stay in the list.
                if (!optional)
                    throw new CECommon.Exceptions.LoadConfigFileException("Error loading configuration. Field missing or invalid: " + type + " FieldLinks");
            }

            return this;
        }
        public virtual XmlElement SaveToXml(XmlDocument xml, string type)
        {
            XmlElement xn = xml.CreateElement(type);

            //Type NAme
            XmlElement e = xml.CreateElement("Name");
            e.InnerText = Name;
            xn.AppendChild(e);

            e = xml.CreateElement("FieldLinks");
            //Save sch
            foreach (FieldLink fl in FieldLinks.Where(p => !string.IsNullOrEmpty(p.Value)))
            {
                e.AppendChild(fl.SaveToXml(xml));
            }
            xn.AppendChild(e);

            return xn;
        }

        /// <summary>
        /// Accepts the parent ids but performs no checks and returns an empty list, so validation
        /// always passes.
        /// </summary>
        public List<ValidateResult> Validate(List<Guid> ParentIds)
        {
            return new List<ValidateResult>();
        }
    }
}
