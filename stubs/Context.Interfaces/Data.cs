// Stands in for the host framework's data types (Context.Interfaces.Data).
using System.Collections.Generic;

namespace Context.Interfaces.Data
{
	public interface IDataService
	{
		IDataSource GetDataSource(string name);
	}

	public interface IDataSource
	{
		IDataTable GetTable(string name);
		void Flush();
		void Refresh();
	}

	/// <summary>Rows in insertion order; each row is kept under the key it was created with.</summary>
	public interface IDataTable : IEnumerable<IDataRow>
	{
		int Count { get; }
		int FieldCount { get; }
		IDataRow this[int index] { get; }
		IDataRow Find(object key);
		IDataRow Create(object key);
		void Update(IDataRow row);
		void Update(object key, IDataRow row);
		void Delete(IDataRow row);
		void Delete(object key);
		void Clear();
	}

	public interface IDataRow
	{
		object this[int field] { get; set; }
	}
}
