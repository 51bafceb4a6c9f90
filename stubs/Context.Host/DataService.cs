// Stands in for the host framework's data service, which is not part of this repository: tables
// shaped by the registered schemas, kept in memory, written on Flush to one file per data source
// and read again on Refresh (so another process sees what this one flushed).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using Context.Interfaces.Data;

namespace Context.Host
{
	public class DataService : IDataService
	{
		private readonly string folder;
		private readonly SchemaService schemas;
		private readonly Dictionary<string, DataSource> sources = new Dictionary<string, DataSource>();

		public DataService(string folder, SchemaService schemas)
		{
			this.folder = folder;
			this.schemas = schemas;
		}

		/// <summary>The same source for a name, read from "&lt;folder&gt;/&lt;name&gt;.xml" when that file exists.</summary>
		public IDataSource GetDataSource(string name)
		{
			lock (sources)
			{
				DataSource source;
				if (!sources.TryGetValue(name, out source))
				{
					source = new DataSource(name, Path.Combine(folder, name + ".xml"), schemas);
					source.Refresh();
					sources[name] = source;
				}
				return source;
			}
		}
	}

	internal class DataSource : IDataSource
	{
		private readonly string name;
		private readonly string fileName;
		private readonly SchemaService schemas;
		private readonly Dictionary<string, DataTable> tables = new Dictionary<string, DataTable>();

		public DataSource(string name, string fileName, SchemaService schemas)
		{
			this.name = name;
			this.fileName = fileName;
			this.schemas = schemas;
		}

		public IDataTable GetTable(string tableName)
		{
			lock (tables)
				return GetOrAddTable(tableName, null);
		}

		/// <summary>Columns come from the schema registered for "source.table", else from the file.</summary>
		private DataTable GetOrAddTable(string tableName, Column[] fileColumns)
		{
			DataTable table;
			if (!tables.TryGetValue(tableName, out table))
			{
				table = new DataTable();
				tables[tableName] = table;
			}
			var columns = schemas.GetColumns(name + "." + tableName) ?? fileColumns;
			if (columns != null)
				table.Columns = columns;
			return table;
		}

		/// <summary>Writes every table to a temporary file that then replaces the source's file, so a reader gets a whole file.</summary>
		public void Flush()
		{
			lock (tables)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(fileName));
				var temp = fileName + ".tmp";
				var settings = new XmlWriterSettings { Indent = true, NewLineHandling = NewLineHandling.Entitize };
				using (var writer = XmlWriter.Create(temp, settings))
				{
					writer.WriteStartElement("DataSource");
					writer.WriteAttributeString("Name", name);
					foreach (var table in tables)
						table.Value.Write(writer, table.Key);
					writer.WriteEndElement();
				}
				if (File.Exists(fileName))
					File.Replace(temp, fileName, null);
				else
					File.Move(temp, fileName);
			}
		}

		/// <summary>Replaces the rows of every table in the file by the file's rows; keeps all when there is no file.</summary>
		public void Refresh()
		{
			if (!File.Exists(fileName))
				return;
			var document = new XmlDocument { PreserveWhitespace = true };
			using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
				document.Load(stream);
			lock (tables)
			{
				foreach (XmlElement element in document.DocumentElement.SelectNodes("Table"))
				{
					var columns = new List<Column>();
					foreach (XmlElement column in element.SelectNodes("Column"))
						columns.Add(new Column(column.GetAttribute("Name"), column.GetAttribute("Type") == "int"));
					GetOrAddTable(element.GetAttribute("Name"), columns.ToArray()).Read(element);
				}
			}
		}
	}

	/// <summary>Rows in insertion order, each kept under its key.</summary>
	internal class DataTable : IDataTable
	{
		private readonly object syncLock = new object();
		private readonly List<DataRow> rows = new List<DataRow>();
		private readonly Dictionary<object, DataRow> keys = new Dictionary<object, DataRow>();
		internal Column[] Columns = new Column[0];

		public int Count
		{
			get { lock (syncLock) return rows.Count; }
		}

		public int FieldCount
		{
			get { return Columns.Length; }
		}

		public IDataRow this[int index]
		{
			get { lock (syncLock) return rows[index]; }
		}

		/// <summary>Null when no row has the key.</summary>
		public IDataRow Find(object key)
		{
			lock (syncLock)
			{
				DataRow row;
				keys.TryGetValue(key, out row);
				return row;
			}
		}

		/// <summary>A new row with every field DBNull; it joins the table on Update.</summary>
		public IDataRow Create(object key)
		{
			return new DataRow(key, Columns.Length);
		}

		/// <summary>
		/// A row with a string key is kept under its first field once that holds a string, so a row
		/// whose path changed is found by the new path.
		/// </summary>
		public void Update(IDataRow row)
		{
			var dataRow = (DataRow) row;
			var first = dataRow.FieldCount > 0 ? dataRow[0] as string : null;
			Store(dataRow, dataRow.Key is string && first != null ? first : dataRow.Key);
		}

		public void Update(object key, IDataRow row)
		{
			Store((DataRow) row, key);
		}

		/// <summary>A row stored under the key of another row takes that row's place.</summary>
		private void Store(DataRow row, object key)
		{
			lock (syncLock)
			{
				DataRow other;
				if (row.Stored && !Equals(row.Key, key) && keys.TryGetValue(row.Key, out other) && other == row)
					keys.Remove(row.Key);
				row.Key = key;
				if (keys.TryGetValue(key, out other) && other != row)
				{
					other.Stored = false;
					if (row.Stored)
						rows.Remove(other);
					else
						rows[rows.IndexOf(other)] = row;
				}
				else if (!row.Stored)
					rows.Add(row);
				keys[key] = row;
				row.Stored = true;
			}
		}

		public void Delete(IDataRow row)
		{
			lock (syncLock)
			{
				var dataRow = (DataRow) row;
				if (!dataRow.Stored)
					return;
				rows.Remove(dataRow);
				DataRow other;
				if (keys.TryGetValue(dataRow.Key, out other) && other == dataRow)
					keys.Remove(dataRow.Key);
				dataRow.Stored = false;
			}
		}

		public void Delete(object key)
		{
			lock (syncLock)
			{
				DataRow row;
				if (keys.TryGetValue(key, out row))
					Delete(row);
			}
		}

		public void Clear()
		{
			lock (syncLock)
			{
				foreach (var row in rows)
					row.Stored = false;
				rows.Clear();
				keys.Clear();
			}
		}

		/// <summary>Enumerates a snapshot, so rows may be updated or deleted meanwhile.</summary>
		public IEnumerator<IDataRow> GetEnumerator()
		{
			IDataRow[] snapshot;
			lock (syncLock)
				snapshot = rows.ToArray();
			return ((IEnumerable<IDataRow>) snapshot).GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		internal void Write(XmlWriter writer, string name)
		{
			lock (syncLock)
			{
				writer.WriteStartElement("Table");
				writer.WriteAttributeString("Name", name);
				foreach (var column in Columns)
				{
					writer.WriteStartElement("Column");
					writer.WriteAttributeString("Name", column.Name);
					writer.WriteAttributeString("Type", column.IsInt ? "int" : "string");
					writer.WriteEndElement();
				}
				foreach (var row in rows)
				{
					writer.WriteStartElement("Row");
					writer.WriteAttributeString("Key", Convert.ToString(row.Key, CultureInfo.InvariantCulture));
					if (row.Key is Guid)
						writer.WriteAttributeString("KeyType", "Guid");
					for (int i = 0; i < row.FieldCount; i++)
					{
						writer.WriteStartElement("Value");
						if (row[i] is DBNull)
							writer.WriteAttributeString("Null", "true");
						else
							writer.WriteString(Convert.ToString(row[i], CultureInfo.InvariantCulture));
						writer.WriteEndElement();
					}
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}
		}

		internal void Read(XmlElement table)
		{
			lock (syncLock)
			{
				Clear();
				foreach (XmlElement element in table.SelectNodes("Row"))
				{
					var keyText = element.GetAttribute("Key");
					var row = new DataRow(element.GetAttribute("KeyType") == "Guid" ? (object) new Guid(keyText) : keyText, Columns.Length);
					var values = element.SelectNodes("Value");
					for (int i = 0; i < values.Count && i < Columns.Length; i++)
					{
						var value = (XmlElement) values[i];
						if (value.GetAttribute("Null") != "true")
							row[i] = Columns[i].IsInt ? (object) Int32.Parse(value.InnerText, CultureInfo.InvariantCulture) : value.InnerText;
					}
					rows.Add(row);
					keys[row.Key] = row;
					row.Stored = true;
				}
			}
		}
	}

	internal class DataRow : IDataRow
	{
		private readonly object[] values;
		internal object Key;
		internal bool Stored;

		public DataRow(object key, int fieldCount)
		{
			Key = key;
			values = new object[fieldCount];
			for (int i = 0; i < fieldCount; i++)
				values[i] = DBNull.Value;
		}

		internal int FieldCount
		{
			get { return values.Length; }
		}

		/// <summary>An unset field reads DBNull; null is stored as DBNull.</summary>
		public object this[int field]
		{
			get { return values[field]; }
			set { values[field] = value ?? DBNull.Value; }
		}
	}
}
