using System.Globalization;
using System.Xml;

namespace CECommon
{
    /// <summary>
    /// Reads the child element <c>name</c> of a settings node. A missing element gives the default
    /// when <c>optional</c> is true and throws otherwise.
    /// </summary>
    public static class SettingsLoader
    {
        public static string LoadString(this XmlNode node, string name, bool optional)
        {
            var element = node.SelectSingleNode(name);
            if (element != null) return element.InnerText;
            if (optional) return "";
            throw new Exception($"Setting '{name}' is missing in '{node.Name}'");
        }

        public static bool LoadBoolean(this XmlNode node, string name, bool optional)
        {
            var text = LoadString(node, name, optional);
            return text.Length > 0 && bool.Parse(text);
        }

        public static int LoadInteger(this XmlNode node, string name, bool optional)
        {
            var text = LoadString(node, name, optional);
            return text.Length > 0 ? int.Parse(text, CultureInfo.InvariantCulture) : 0;
        }

        /// <summary>Writers use double.ToString() of the current culture, so it is read back the same way.</summary>
        public static double LoadDouble(this XmlNode node, string name, bool optional)
        {
            var text = LoadString(node, name, optional);
            return text.Length > 0 ? double.Parse(text, CultureInfo.CurrentCulture) : 0;
        }

        public static Guid LoadGuid(this XmlNode node, string name, bool optional)
        {
            var text = LoadString(node, name, optional);
            return text.Length > 0 ? Guid.Parse(text) : Guid.Empty;
        }
    }
}
