// Stands in for the host framework's service types (Context.Interfaces.Services); the framework
// itself is not part of this repository. Members are those the modules call.
using System;

namespace Context.Interfaces.Services
{
	/// <summary>Settings and services seen from the innermost open scope.</summary>
	public interface IContext
	{
		string Name { get; }
		object this[string key] { get; }
		object GetService(Type serviceType);
	}

	public interface IContextService
	{
		IDisposable CreateScope(string name);
		IContext Current { get; }
	}

	public interface IServiceManager
	{
		object GetService(Type serviceType);
	}

	/// <summary>A plug-in the host loads and attaches to its service manager.</summary>
	public interface IModule
	{
		void Attach(IServiceManager manager);
		void Detach();
		object GetService(Guid serviceId);
	}

	public interface IStartupObject : IDisposable
	{
		bool QueryClose();
	}

	public interface IPropertyProvider
	{
		object this[string name] { get; set; }
		bool IsPropertySupported(string name);
		object GetDefaultValue(string name);
	}
}
