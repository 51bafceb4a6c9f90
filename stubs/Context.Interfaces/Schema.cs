// Stands in for the host framework's schema service (Context.Interfaces.Schema).
namespace Context.Interfaces.Schema
{
	public interface ISchemaService
	{
		/// <summary>Shapes the tables of the data sources whose names match pattern ("Name.*") by the XSD text.</summary>
		void RegisterSchema(string pattern, string schema);
	}
}
