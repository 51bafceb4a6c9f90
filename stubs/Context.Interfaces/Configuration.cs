// Stands in for the host framework's configuration types (Context.Interfaces.Configuration).
using System.Xml;
using Context.Interfaces.Services;

namespace Context.Interfaces.Configuration
{
	public delegate void ConfigurationChangedEventHandler();

	public interface IConfigurationManager
	{
		/// <summary>A "Section.Key" value, or null.</summary>
		object this[string key] { get; }
		IPropertyProvider GetSection(string name);
		event ConfigurationChangedEventHandler ConfigurationChanged;
	}

	public interface IConfigurationSection : IPropertyProvider
	{
		string Name { get; }
		void SetDefaults();
		void DefineProperty(string name);
		void LoadSection(XmlNode sectionData);
		void SaveSection(XmlNode sectionData);
	}

	public interface IConfigurationPage
	{
	}

	public interface IConfigurationProvider
	{
		IConfigurationSection[] GetConfigurationSections();
		IConfigurationPage[] GetConfigurationPages();
	}
}
