/*
 * Holds the FileSystem configuration in one flat Hashtable. The section-level DataProvider and
 * DataSource sit beside an Items list of entry names, and each entry's settings are stored under
 * keys such as "Name.RootFolder". LoadSection resets to defaults, reads the two section
 * attributes, then applies add, remove and clear elements in document order, so a later element
 * can undo an earlier one. Callers read the results through the indexer and IsPropertySupported.
 * SaveSection and DefineProperty throw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using Context.Interfaces.Configuration;
using Context.Interfaces.Services;

namespace MelreLin.Communication.Configuration
{
    internal class FileSystemSection : IConfigurationSection, IPropertyProvider
    {
        /// <summary>
        /// Maps keys to values. Keys are compared case-sensitively, and a value may be null.
        /// </summary>
        private readonly Hashtable properties;

        internal FileSystemSection()
        {
            properties = new Hashtable();
        }
        
        public string Name { get { return "FileSystem"; } }

        public void SetDefaults()
        {
            SetDefaults(properties);
        }

        public void DefineProperty(string propertyName)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Takes the table as a parameter so that GetDefaultValue can fill a scratch table without
        /// touching the live one.
        /// </summary>
        private void SetDefaults(Hashtable properties)
        {
            properties.Clear();
            properties.Add("DataProvider", String.Empty);
            properties.Add("DataSource", String.Empty);
            properties.Add("Items", new List<string>());
        }

        public void LoadSection(XmlNode sectionData)
        {
            // Resets first so that a second load does not keep entries from an earlier one.
            SetDefaults();
            
            XmlAttribute dataProviderAttribute = sectionData.Attributes["DataProvider"];
            XmlAttribute dataSourceAttribute = sectionData.Attributes["DataSource"];

            if (dataProviderAttribute != null) properties["DataProvider"] = dataProviderAttribute.Value;
            if (dataSourceAttribute != null) properties["DataSource"] = dataSourceAttribute.Value;

            foreach (XmlNode node in sectionData.ChildNodes)
            {
                // Comments, text and whitespace nodes are skipped, and element names are compared
                // in lowercase. Any other element name throws, leaving the entries applied so far
                // in place.
                if (node.NodeType != XmlNodeType.Element) continue;
                string nodeName = node.Name;
                nodeName = nodeName.ToLower();
                switch (nodeName)
                {
                case "add":
                    HandleAdd(node);
                    break;
                case "remove":
                    HandleRemove(node);
                    break;
                case "clear":
                    HandleClear(node);
                    break;
                default:
                    throw new InvalidOperationException(String.Format("Config unrecognized element: {0}", nodeName));
                }
            }
        }

        /// <summary>
        /// Tries the exact attribute name, then its all-lowercase form. For example, "RootFolder"
        /// then "rootfolder"; a spelling such as "ROOTFOLDER" is not found. A missing optional
        /// attribute yields null.
        /// </summary>
        private String GetAttributeValue(XmlNode node, string attributeName, bool required)
        {
            XmlAttribute attribute = node.Attributes[attributeName];
            if (attribute == null)
                attribute = node.Attributes[attributeName.ToLower()];
            if (attribute != null) 
                return attribute.Value;
            if (required)
                throw new InvalidOperationException(String.Format("Config required attribute missing: '{0}'", attributeName));
            return null;
        }

        /// <summary>
        /// Recreates the list if the Items entry was removed or replaced through the indexer with
        /// something that is not a List&lt;string&gt;.
        /// </summary>
        private List<string> EnsureItems()
        {
            var items = properties["Items"] as List<string>;
            if (items != null) return items;
            items = new List<string>();
            properties["Items"] = items;
            return items;
        }
        
        /// <summary>
        /// The name is stored as written. A second add with the same name appends a duplicate to
        /// Items and overwrites that entry's keys.
        /// </summary>
        private void HandleAdd(XmlNode node)
        {
            // required attributes
            string name = GetAttributeValue(node, "Name", true);

            var items = EnsureItems();
            items.Add(name);

            // Because the name has already been appended, a missing RootFolder throws while the
            // name stays in Items.
            properties[name + ".RootFolder"] = GetAttributeValue(node, "RootFolder", true);

            // Optional attributes that are missing are still stored, as null values, so
            // IsPropertySupported returns true for their keys.
            properties[name + ".FSTab"] = GetAttributeValue(node, "FSTab", false);
            properties[name + ".DriveLetter"] = GetAttributeValue(node, "DriveLetter", false);

            // optional attributes
            properties[name + ".CheckInterval"] = GetAttributeValue(node, "CheckInterval", false);
            properties[name + ".Route"] = GetAttributeValue(node, "Route", false);
            properties[name + ".Filter"] = GetAttributeValue(node, "Filter", false);
            properties[name + ".FirstRunFilter"] = GetAttributeValue(node, "FirstRunFilter", false);
            properties[name + ".CombineFirstRunFilter"] = GetAttributeValue(node, "CombineFirstRunFilter", false);
            properties[name + ".HiddenFiles"] = GetAttributeValue(node, "HiddenFiles", false);
            properties[name + ".LongPath"] = GetAttributeValue(node, "LongPath", false);

            properties[name + ".Login"] = GetAttributeValue(node, "Login", false);
            properties[name + ".Password"] = GetAttributeValue(node, "Password", false);
        }

        /// <summary>
        /// Items is matched case-insensitively and only the first match is removed. The keyed
        /// values are removed under the exact spelling given in the remove element.
        /// </summary>
        private void HandleRemove(XmlNode node)
        {
            // required attributes
            string name = GetAttributeValue(node, "Name", true);

            var items = EnsureItems();
            for (int i = 0; i < items.Count; i++)
            {
                if (String.Compare(name, items[i], true) != 0) continue;
                items.RemoveAt(i);
                break;
            }

            properties.Remove(name + ".RootFolder");

            properties.Remove(name + ".FSTab");
            properties.Remove(name + ".DriveLetter");

            // optional attributes
            properties.Remove(name + ".CheckInterval");
            properties.Remove(name + ".Route");
            properties.Remove(name + ".Filter");
            properties.Remove(name + ".FirstRunFilter");
            properties.Remove(name + ".CombineFirstRunFilter");
            properties.Remove(name + ".HiddenFiles");
            properties.Remove(name + ".LongPath");

            properties.Remove(name + ".Login");
            properties.Remove(name + ".Password");
        }

        /// <summary>
        /// Drops every entry and its keys but keeps the section-level DataProvider and DataSource
        /// read at the start of the load.
        /// </summary>
        private void HandleClear(XmlNode node)
        {
            object dataProvider = properties["DataProvider"];
            object dataSource = properties["DataSource"];
            SetDefaults(properties);
            properties["DataProvider"] = dataProvider;
            properties["DataSource"] = dataSource;
        }

        public void SaveSection(XmlNode sectionData)
        {
            throw new NotImplementedException();
        }

        public bool IsPropertySupported(string propertyName)
        {
            return properties.Contains(propertyName);
        }

        /// <summary>
        /// Builds a fresh table on each call. Only DataProvider and DataSource (empty strings) and
        /// Items (a new empty list) have defaults; any other name returns null.
        /// </summary>
        public object GetDefaultValue(string propertyName)
        {
            var propertyDefaults = new Hashtable();
            SetDefaults(propertyDefaults);
            return propertyDefaults[propertyName];
        }

        /// <summary>
        /// Reads and writes the live table directly. Reading an unknown key returns null, and
        /// writing one adds it.
        /// </summary>
        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
            set { properties[propertyName] = value; }
        }
    }
}
