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

        public static bool LoadBoolean(this XmlNode node, string name, bool optional) => Load(node, name, optional, bool.Parse);

        public static int LoadInteger(this XmlNode node, string name, bool optional) =>
            Load(node, name, optional, text => int.Parse(text, CultureInfo.InvariantCulture));

        /// <summary>Writers use a decimal point whatever the culture; the decimal comma of a file saved
        /// in a culture that writes one is read as a point too.</summary>
        public static double LoadDouble(this XmlNode node, string name, bool optional) =>
            Load(node, name, optional, text => double.Parse(text.Replace(',', '.'), CultureInfo.InvariantCulture));

        public static Guid LoadGuid(this XmlNode node, string name, bool optional) => Load(node, name, optional, Guid.Parse);

        // An empty or missing element gives the type's default.
        private static T Load<T>(XmlNode node, string name, bool optional, Func<string, T> parse)
        {
            var text = LoadString(node, name, optional);
            if (text.Length == 0) return default;
            try
            {
                return parse(text);
            }
            catch (FormatException)
            {
                throw new Exception($"Setting '{name}' in '{node.Name}' has an invalid value '{text}'");
            }
        }

        /// <summary>Appends a child element holding the value's text, as the loaders read it back.</summary>
        internal static void AppendSetting(this XmlElement parent, string name, object value)
        {
            var element = parent.OwnerDocument.CreateElement(name);
            element.InnerText = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            parent.AppendChild(element);
        }
    }
}
