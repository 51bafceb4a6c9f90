// Stands in for the host framework's product description (MelreLin.Interfaces.Common), which a
// product assembly implements and its host reads.
using System;
using System.Drawing;

namespace MelreLin.Interfaces.Common
{
	public enum ProductType
	{
		WDSync
	}

	public enum BuildType
	{
		Public
	}

	public interface IProductInfo
	{
		string ApplicationName { get; }
		string Description { get; }
		string ProductId { get; }
		Version ProductVersion { get; }
		ProductType ProductType { get; }
		BuildType BuildType { get; }
		Icon ApplicationIcon { get; }
		string CultureName { get; }
		string CompanyName { get; }
		string ProductName { get; }
		string Edition { get; }
		string RegistryRoot { get; }
		string OptionsRoot { get; }
		string ConfigFolder { get; }
		string DataFolder { get; }
		string GetInfoString(string type);
	}
}
