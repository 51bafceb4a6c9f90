// Stands in for the host framework's service manager, which is not part of this repository: it
// serves the host services below and asks the attached modules for any other service.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Context.Interfaces.Configuration;
using Context.Interfaces.Data;
using Context.Interfaces.Logging;
using Context.Interfaces.Schema;
using Context.Interfaces.Services;

namespace Context.Host
{
	public class ServiceManager : IServiceManager, IStartupObject
	{
		private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();
		private readonly List<IModule> modules = new List<IModule>();
		private readonly ConfigurationManager config;
		private readonly ManualResetEvent closed = new ManualResetEvent(false);
		private bool disposed;

		/// <param name="configFile">The program's .exe.config; relative paths in it are taken from the program's folder.</param>
		public ServiceManager(string configFile)
		{
			config = new ConfigurationManager(configFile);
			var schemas = new SchemaService();
			services[typeof(IConfigurationManager)] = config;
			services[typeof(ILogService)] = new LogService(GetFullPath(config.LogFileName));
			services[typeof(ISchemaService)] = schemas;
			services[typeof(IDataService)] = new DataService(GetFullPath(Convert.ToString(config["DataSources.DataFolder"])), schemas);
			services[typeof(IContextService)] = new ContextService(this, config);
			services[typeof(IStartupObject)] = this;
		}

		/// <summary>Set once Dispose has detached the modules.</summary>
		public WaitHandle Closed
		{
			get { return closed; }
		}

		/// <summary>Adds the module's configuration sections, then attaches it.</summary>
		public void Attach(IModule module)
		{
			var provider = module as IConfigurationProvider;
			if (provider != null)
				config.AddSections(provider.GetConfigurationSections());
			lock (modules)
				modules.Add(module);
			module.Attach(this);
		}

		public object GetService(Type serviceType)
		{
			object service;
			if (services.TryGetValue(serviceType, out service))
				return service;

			IModule[] attached;
			lock (modules)
				attached = modules.ToArray();
			foreach (var module in attached)
			{
				var provider = module as IServiceProvider;
				service = provider == null ? null : provider.GetService(serviceType);
				if (service != null)
					return service;
			}
			return null;
		}

		public bool QueryClose()
		{
			return true;
		}

		/// <summary>Detaches the modules in reverse order, once; ends the program's wait on Closed.</summary>
		public void Dispose()
		{
			lock (closed)
			{
				if (disposed)
					return;
				disposed = true;
				IModule[] attached;
				lock (modules)
					attached = modules.ToArray();
				for (int i = attached.Length - 1; i >= 0; i--)
					attached[i].Detach();
				closed.Set();
			}
		}

		private static string GetFullPath(string path)
		{
			if (path == null)
				return null;
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path.Replace('\\', Path.DirectorySeparatorChar));
		}
	}
}
