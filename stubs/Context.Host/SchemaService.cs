// Stands in for the host framework's schema service, which is not part of this repository: keeps
// the columns of each registered XSD (one row element whose sequence lists the columns in order).
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;
using Context.Interfaces.Schema;

namespace Context.Host
{
	public class SchemaService : ISchemaService
	{
		private readonly List<KeyValuePair<Regex, Column[]>> schemas = new List<KeyValuePair<Regex, Column[]>>();

		/// <summary>pattern matches "source.table" names, '*' standing for any text; registering a pattern again replaces it.</summary>
		public void RegisterSchema(string pattern, string schema)
		{
			var regex = "^" + Regex.Escape(pattern).Replace(@"\*", ".*") + "$";
			var columns = ReadColumns(schema);
			lock (schemas)
			{
				schemas.RemoveAll(s => s.Key.ToString() == regex);
				schemas.Add(new KeyValuePair<Regex, Column[]>(new Regex(regex), columns));
			}
		}

		/// <summary>The columns for "source.table", or null when no schema matches.</summary>
		internal Column[] GetColumns(string tableName)
		{
			lock (schemas)
			{
				for (int i = schemas.Count - 1; i >= 0; i--)
				{
					if (schemas[i].Key.IsMatch(tableName))
						return schemas[i].Value;
				}
			}
			return null;
		}

		private static Column[] ReadColumns(string schema)
		{
			var document = new XmlDocument();
			document.LoadXml(schema);
			var ns = new XmlNamespaceManager(document.NameTable);
			ns.AddNamespace("xs", "http://www.w3.org/2001/XMLSchema");
			var columns = new List<Column>();
			foreach (XmlElement element in document.SelectNodes("/xs:schema/xs:element/xs:complexType/xs:sequence/xs:element", ns))
				columns.Add(new Column(element.GetAttribute("name"), element.GetAttribute("type").EndsWith(":int")));
			return columns.ToArray();
		}
	}

	internal class Column
	{
		public readonly string Name;
		public readonly bool IsInt;

		public Column(string name, bool isInt)
		{
			Name = name;
			IsInt = isInt;
		}
	}
}
