/*
 * Stores which authentication type a protected settings profile uses. It reads and writes that
 * choice in XML as an integer, next to whatever the base profile saves.
 */
using CECommon.Interfaces;
using CECommon.Settings;
using System;
using System.Xml;
using CECommon;
using System.Security.Cryptography;

namespace CEConnectorKC.Settings
{
    /// <summary>
    /// Stores Authentication Settings.
    /// </summary>
    [Serializable]
    public class AuthenticationSettings : SettingsProfileProtected
    {
        public AuthenticationTypes AuthenticationType { get; set; }

        public AuthenticationSettings()
        {
            // New profiles use Windows authentication until XML loading replaces the value.
            AuthenticationType = AuthenticationTypes.Windows;
        }

        public override ISettingsObject LoadFromXml(XmlNode xn, bool optional)
        {
            // The base class loads its own data first, so this override only adds the
            // authentication type on top.
            base.LoadFromXml(xn, optional);

            // The stored integer is cast straight to the enum, so a value of 1 loads as Kofax and
            // 0 loads as Windows.
            AuthenticationType = (AuthenticationTypes)SettingsLoader.LoadInteger(xn, nameof(AuthenticationType), optional);

            return this;
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // The element is appended to the one the base produced, so LoadFromXml finds it under
            // the same node.
            XmlElement xn = base.SaveToXml(xml);

            XmlElement e = xml.CreateElement(nameof(AuthenticationType));
            // Written as the enum's numeric value rather than its name, matching the LoadInteger
            // call used on load.
            e.InnerText = ((int)AuthenticationType).ToString();
            xn.AppendChild(e);
            return xn;
        }
    }
}
