/*
 * Reads the text of a named child element and parses it as a string, an integer, a boolean or a
 * Guid, all through one generic helper.
 */
using CECommon.Exceptions;
using System;
using System.Xml;

namespace CECommon
{
    /// <summary>
    /// Reads the value of a child element of a settings node
    /// </summary>
    public static class SettingsLoader
    {
        public static string LoadString(XmlNode xn, string name, bool optional)
        {
            return Load(xn, name, optional, s => s);
        }

        public static int LoadInteger(XmlNode xn, string name, bool optional)
        {
            return Load(xn, name, optional, int.Parse);
        }

        public static bool LoadBoolean(XmlNode xn, string name, bool optional)
        {
            return Load(xn, name, optional, bool.Parse);
        }

        public static Guid LoadGuid(XmlNode xn, string name, bool optional)
        {
            return Load(xn, name, optional, Guid.Parse);
        }

        private static T Load<T>(XmlNode xn, string name, bool optional, Func<string, T> parse)
        {
            try
            {
                // A missing element makes SelectSingleNode return null and the InnerText access
                // throw; that and any parse error land in the catch below. Optional reads then
                // give default (null, 0, false or Guid.Empty), so <Priority>x</Priority> read as
                // optional gives 0; required reads throw LoadConfigFileException naming the field.
                return parse(xn.SelectSingleNode(name).InnerText);
            }
            catch (Exception)
            {
                if (optional)
                    return default;
                throw new LoadConfigFileException("Error loading configuration. Field missing or invalid: " + name);
            }
        }
    }
}
