// Stands in for the host framework's context service, which is not part of this repository:
// nested named scopes over the configuration, one chain per thread.
using System;
using System.Collections.Generic;
using System.Threading;
using Context.Interfaces.Configuration;
using Context.Interfaces.Services;

namespace Context.Host
{
	public class ContextService : IContextService
	{
		private readonly IServiceManager manager;
		private readonly IConfigurationManager config;
		private readonly ThreadLocal<List<string>> scopes = new ThreadLocal<List<string>>(() => new List<string>());

		public ContextService(IServiceManager manager, IConfigurationManager config)
		{
			this.manager = manager;
			this.config = config;
		}

		/// <summary>Disposing the scope closes it and every scope opened inside it.</summary>
		public IDisposable CreateScope(string name)
		{
			var chain = scopes.Value;
			chain.Add(name);
			return new Scope(chain, chain.Count - 1);
		}

		/// <summary>The scopes open on this thread now; the context keeps them after they close.</summary>
		public IContext Current
		{
			get { return new ScopeContext(this, scopes.Value.ToArray()); }
		}

		private class Scope : IDisposable
		{
			private readonly List<string> chain;
			private readonly int depth;

			public Scope(List<string> chain, int depth)
			{
				this.chain = chain;
				this.depth = depth;
			}

			public void Dispose()
			{
				if (chain.Count > depth)
					chain.RemoveRange(depth, chain.Count - depth);
			}
		}

		private class ScopeContext : IContext
		{
			private readonly ContextService service;
			private readonly string[] names;

			public ScopeContext(ContextService service, string[] names)
			{
				this.service = service;
				this.names = names;
			}

			public string Name
			{
				get { return names.Length == 0 ? null : names[names.Length - 1]; }
			}

			/// <summary>
			/// From the innermost scope out: an item of the enclosing section ("item.key" there),
			/// then the scope's own section; last the key as a global "Section.Key".
			/// </summary>
			public object this[string key]
			{
				get
				{
					for (int i = names.Length - 1; i >= 0; i--)
					{
						var parent = i == 0 ? null : service.config.GetSection(names[i - 1]);
						if (parent != null && parent.IsPropertySupported(names[i] + "." + key))
							return parent[names[i] + "." + key];
						var section = service.config.GetSection(names[i]);
						if (section != null && section.IsPropertySupported(key))
							return section[key];
					}
					return service.config[key];
				}
			}

			public object GetService(Type serviceType)
			{
				return service.manager.GetService(serviceType);
			}
		}
	}
}
