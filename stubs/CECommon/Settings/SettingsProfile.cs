// Stand-in for the host's library CECommon: the base of an activity's settings profile.
// The host's common profile values are none that this activity uses, so the base writes and reads none.
using System.Xml;
using CECommon.Interfaces;

namespace CECommon.Settings
{
    [Serializable]
    public abstract class SettingsProfile : ISettingsObject
    {
        public abstract XmlElement SaveToXml(XmlDocument xml);

        public abstract ISettingsObject LoadFromXml(XmlNode xnMain, bool optional);

        protected XmlElement SaveBaseToXml(XmlDocument xml, XmlElement element)
        {
            return element;
        }

        protected void LoadBaseToXml(XmlNode xnMain)
        {
        }
    }
}
