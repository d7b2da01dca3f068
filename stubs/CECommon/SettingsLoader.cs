// Stand-in for the host's library CECommon: SettingsLoader, reads one child element of a settings node.
using System.Globalization;
using System.Xml;

namespace CECommon
{
    public static class SettingsLoader
    {
        public static Guid LoadGuid(XmlNode parent, string name, bool optional)
        {
            var text = LoadText(parent, name, optional);
            return text == null ? Guid.Empty : Guid.Parse(text);
        }

        public static string LoadString(XmlNode parent, string name, bool optional)
        {
            return LoadText(parent, name, optional);
        }

        public static bool LoadBoolean(XmlNode parent, string name, bool optional)
        {
            var text = LoadText(parent, name, optional);
            return text != null && bool.Parse(text);
        }

        public static int LoadInteger(XmlNode parent, string name, bool optional)
        {
            var text = LoadText(parent, name, optional);
            return text == null ? 0 : int.Parse(text, CultureInfo.InvariantCulture);
        }

        private static string LoadText(XmlNode parent, string name, bool optional)
        {
            var node = parent.SelectSingleNode(name);
            if (node == null && !optional)
            {
                throw new Exception("Setting '" + name + "' is missing in '" + parent.Name + "'");
            }
            return node?.InnerText;
        }
    }
}
