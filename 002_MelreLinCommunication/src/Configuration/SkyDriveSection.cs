/*
 * Holds the SkyDrive configuration in the same flat key layout and load sequence as
 * FileSystemSection: section-level DataProvider and DataSource, an Items list of entry names, and
 * per-entry keys of the form "Name.Setting". Each added entry must have a Login and a Password.
 * The other settings, including AppPassword and State, are optional. Add, remove and clear
 * elements are applied in document order; SaveSection and DefineProperty throw.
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
    internal class SkyDriveSection : IConfigurationSection, IPropertyProvider
    {
        /// <summary>
        /// Maps keys to values. Keys are compared case-sensitively, and missing optional values are
        /// stored as null.
        /// </summary>
        private readonly Hashtable properties;

        internal SkyDriveSection()
        {
            properties = new Hashtable();
        }
        
        public string Name { get { return "SkyDrive"; } }

        public void SetDefaults()
        {
            SetDefaults(properties);
        }

        public void DefineProperty(string propertyName)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Takes the table as a parameter so that GetDefaultValue can fill a scratch copy; the live
        /// settings are cleared only when the live table is passed.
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
            // Resets first so that reloading does not merge with earlier entries.
            SetDefaults();
            
            XmlAttribute dataProviderAttribute = sectionData.Attributes["DataProvider"];
            XmlAttribute dataSourceAttribute = sectionData.Attributes["DataSource"];

            if (dataProviderAttribute != null) properties["DataProvider"] = dataProviderAttribute.Value;
            if (dataSourceAttribute != null) properties["DataSource"] = dataSourceAttribute.Value;

            foreach (XmlNode node in sectionData.ChildNodes)
            {
                // Non-element nodes are skipped, and names are compared in lowercase. An unknown
                // element throws after the earlier elements have been applied.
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
        /// Looks up the exact attribute name, then its all-lowercase form; other casings are not
        /// found.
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
        /// Replaces a missing or non-list Items value with a new empty list and stores it.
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
        /// The name is appended before Login and Password are checked, so a missing Login or
        /// Password throws with the name already in Items. Adding a name twice duplicates it in
        /// Items.
        /// </summary>
        private void HandleAdd(XmlNode node)
        {
            // required attributes
            string name = GetAttributeValue(node, "Name", true);
            var items = EnsureItems();
            items.Add(name);

            properties[name + ".Login"] = GetAttributeValue(node, "Login", true);
            properties[name + ".Password"] = GetAttributeValue(node, "Password", true);
            properties[name + ".AppPassword"] = GetAttributeValue(node, "AppPassword", false);

            properties[name + ".CheckInterval"] = GetAttributeValue(node, "CheckInterval", false);
            properties[name + ".Route"] = GetAttributeValue(node, "Route", false);
            properties[name + ".Filter"] = GetAttributeValue(node, "Filter", false);
            properties[name + ".FirstRunFilter"] = GetAttributeValue(node, "FirstRunFilter", false);
            properties[name + ".CombineFirstRunFilter"] = GetAttributeValue(node, "CombineFirstRunFilter", false);

            properties[name + ".State"] = GetAttributeValue(node, "State", false);
        }

        /// <summary>
        /// Removes the first case-insensitive match from Items, but deletes keys under the exact
        /// spelling given here.
        /// </summary>
        private void HandleRemove(XmlNode node)
        {
            string name = GetAttributeValue(node, "Name", true);
            var items = EnsureItems();
            for (int i = 0; i < items.Count; i++)
            {
                if (String.Compare(name, items[i], true) != 0) continue;
                items.RemoveAt(i);
                break;
            }

            properties.Remove(name + ".Login");
            properties.Remove(name + ".Password");
            properties.Remove(name + ".AppPassword");

            properties.Remove(name + ".CheckInterval");
            properties.Remove(name + ".Route");
            properties.Remove(name + ".Filter");
            properties.Remove(name + ".FirstRunFilter");
            properties.Remove(name + ".CombineFirstRunFilter");

            properties.Remove(name + ".State");
        }

        /// <summary>
        /// Empties Items and all entry keys while keeping the section-level DataProvider and
        /// DataSource.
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
        /// Only DataProvider, DataSource and Items have defaults; other names return null.
        /// </summary>
        public object GetDefaultValue(string propertyName)
        {
            var propertyDefaults = new Hashtable();
            SetDefaults(propertyDefaults);
            return propertyDefaults[propertyName];
        }

        /// <summary>
        /// Gives direct access to the live table; writing a new key makes IsPropertySupported true
        /// for it.
        /// </summary>
        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
            set { properties[propertyName] = value; }
        }
    }
}
