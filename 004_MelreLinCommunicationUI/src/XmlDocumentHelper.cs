/*
 * Tracks whether an XmlDocument was modified, so SaveIfChanged writes it to its file only after a
 * change; SetValue flags only a differing value, and Changed flags one unconditionally.
 */
using System.Xml;

namespace MelreLin
{
    class XmlDocumentHelper
    {
        XmlDocument document;
        string fileName;
        bool changed;

        public XmlDocumentHelper(XmlDocument document, string fileName)
        {
            this.document = document;
            this.fileName = fileName;
        }

        public void SetValue(XmlAttribute attr, string value)
        {
            // Skipping the comparison once set keeps a later equal value from clearing an earlier
            // change.
            if (!changed)
            {
                changed = attr.Value != value;
            }
            attr.Value = value;
        }

        public void SaveIfChanged()
        {
            if (changed)
            {
                document.Save(fileName);
            }
        }

        public void Changed()
        {
            changed = true;
        }
    }
}
