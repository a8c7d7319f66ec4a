/*
 * Base types for rule settings stored as XML. SettingsProfile writes and reads Id and IsDefault as
 * child elements of a parent that its subclasses create and extend. SettingsProfileProtected saves
 * a user name and password under an element named after the runtime type's full name, and reads
 * them back through SettingsLoader. ConfigMigration maps old content-type names to new ones.
 */
using CECommon.Interfaces;
using System;
using System.Collections.Generic;
using System.Xml;

namespace CECommon.Settings
{
    /// <summary>
    /// A stored settings profile of a rule
    /// </summary>
    [Serializable]
    public abstract class SettingsProfile : ISettingsObject
    {
        /// <summary>
        /// A new profile gets a fresh Guid, but LoadBaseToXml overwrites it: a missing or invalid
        /// Id element yields Guid.Empty, not the fresh value.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool IsDefault { get; set; }
        public List<SettingsProfile> StoredProfiles { get; set; } = new List<SettingsProfile>();

        public abstract XmlElement SaveToXml(XmlDocument xml);
        public abstract ISettingsObject LoadFromXml(XmlNode xn, bool optional);

        public XmlElement SaveBaseToXml(XmlDocument xml, XmlElement xn)
        {
            XmlElement e = xml.CreateElement(nameof(Id));
            e.InnerText = Id.ToString();
            xn.AppendChild(e);

            e = xml.CreateElement(nameof(IsDefault));
            e.InnerText = IsDefault.ToString();
            xn.AppendChild(e);
            return xn;
        }

        /// <summary>
        /// Id and IsDefault are always read as optional, whatever the caller passes, so a missing
        /// IsDefault loads as false.
        /// </summary>
        public void LoadBaseToXml(XmlNode xn)
        {
            Id = SettingsLoader.LoadGuid(xn, nameof(Id), true);
            IsDefault = SettingsLoader.LoadBoolean(xn, nameof(IsDefault), true);
        }

        public virtual List<ValidateResult> Validate()
        {
            return new List<ValidateResult>();
        }

        public virtual void Migrate(ConfigMigration migration)
        {
        }

        public virtual void LinkStoredProfiles(List<SettingsProfile> storedProfiles)
        {
        }

        public virtual void StoreItems()
        {
        }
    }

    /// <summary>
    /// A settings profile that carries a user name and password
    /// </summary>
    [Serializable]
    public abstract class SettingsProfileProtected : SettingsProfile
    {
        public string UserName { get; set; }
        public string PassWord { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // Using the runtime type's full name matches how the example host finds each settings
            // element, by typeof(...).FullName under the rule's root.
            XmlElement xn = SaveBaseToXml(xml, xml.CreateElement(GetType().FullName));

            XmlElement e = xml.CreateElement(nameof(UserName));
            e.InnerText = UserName;
            xn.AppendChild(e);

            e = xml.CreateElement(nameof(PassWord));
            e.InnerText = PassWord;
            xn.AppendChild(e);
            return xn;
        }

        /// <summary>
        /// xn must be the profile's own element, not its parent, since the children are selected
        /// directly beneath it; returning this lets callers cast the result in one expression.
        /// </summary>
        public override ISettingsObject LoadFromXml(XmlNode xn, bool optional)
        {
            LoadBaseToXml(xn);
            UserName = SettingsLoader.LoadString(xn, nameof(UserName), optional);
            PassWord = SettingsLoader.LoadString(xn, nameof(PassWord), optional);
            return this;
        }
    }

    /// <summary>
    /// Renames of content types between configuration versions
    /// </summary>
    public class ConfigMigration
    {
        private readonly Dictionary<string, string> renames;

        public ConfigMigration(Dictionary<string, string> renames)
        {
            this.renames = renames;
        }

        /// <summary>
        /// Null and unknown names come back unchanged, and the null check keeps TryGetValue from
        /// seeing a null key; with renames {"A": "B"}, "A" gives "B" and "C" gives "C".
        /// </summary>
        public string Migrate(string name)
        {
            return name != null && renames.TryGetValue(name, out string newName) ? newName : name;
        }
    }
}
