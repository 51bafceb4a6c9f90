// Stands in for the host framework's configuration manager, which is not part of this repository:
// it reads the <Context> element of the program's .exe.config and reloads it when the file changes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using Context.Interfaces.Configuration;
using Context.Interfaces.Services;

namespace Context.Host
{
	/// <summary>
	/// The sections that modules give are loaded from their element; every other element of
	/// &lt;Context&gt; is a plain section of its attributes.
	/// </summary>
	public class ConfigurationManager : IConfigurationManager
	{
		private readonly string fileName;
		private readonly List<IConfigurationSection> moduleSections = new List<IConfigurationSection>();
		private readonly object syncLock = new object();
		private readonly FileSystemWatcher watcher;
		private readonly Timer reloadTimer;
		private Dictionary<string, IPropertyProvider> sections;

		public ConfigurationManager(string fileName)
		{
			this.fileName = Path.GetFullPath(fileName);
			Load();

			// A save raises several file events; the reload waits until they have settled.
			reloadTimer = new Timer(delegate { Reload(); });
			watcher = new FileSystemWatcher(Path.GetDirectoryName(this.fileName), Path.GetFileName(this.fileName));
			watcher.Changed += delegate { reloadTimer.Change(500, Timeout.Infinite); };
			watcher.Created += delegate { reloadTimer.Change(500, Timeout.Infinite); };
			watcher.Renamed += delegate { reloadTimer.Change(500, Timeout.Infinite); };
			watcher.EnableRaisingEvents = true;
		}

		public event ConfigurationChangedEventHandler ConfigurationChanged;

		/// <summary>The fileName of the one nlog target that has one, else null.</summary>
		public string LogFileName { get; private set; }

		/// <summary>"Section.Key"; null when the section or key is absent.</summary>
		public object this[string key]
		{
			get
			{
				int dot = key.IndexOf('.');
				if (dot < 0)
					return null;
				var section = GetSection(key.Substring(0, dot));
				return section == null ? null : section[key.Substring(dot + 1)];
			}
		}

		public IPropertyProvider GetSection(string name)
		{
			IPropertyProvider section;
			sections.TryGetValue(name, out section);
			return section;
		}

		public void AddSections(IConfigurationSection[] added)
		{
			lock (syncLock)
			{
				moduleSections.AddRange(added);
				Load();
			}
		}

		private void Reload()
		{
			try
			{
				lock (syncLock)
					Load();
			}
			catch (Exception)
			{
				// A file caught in the middle of a write; its next change event loads it.
				return;
			}

			var handler = ConfigurationChanged;
			if (handler != null)
				handler();
		}

		private void Load()
		{
			var document = new XmlDocument();
			using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
				document.Load(stream);
			var context = document.DocumentElement["Context"];

			var loaded = new Dictionary<string, IPropertyProvider>();
			foreach (var section in moduleSections)
			{
				var element = context == null ? null : context[section.Name];
				if (element == null)
					section.SetDefaults();
				else
					section.LoadSection(element);
				loaded[section.Name] = section;
			}

			string logFileName = null;
			if (context != null)
			{
				foreach (XmlNode node in context.ChildNodes)
				{
					if (node.NodeType == XmlNodeType.Element && !loaded.ContainsKey(node.LocalName))
						loaded[node.LocalName] = new AttributeSection((XmlElement) node);
				}
				var targets = context.SelectNodes("*[local-name()='nlog']//*[local-name()='target']/@fileName");
				if (targets.Count == 1)
					logFileName = targets[0].Value;
			}

			LogFileName = logFileName;
			sections = loaded;
		}

		private class AttributeSection : IPropertyProvider
		{
			private readonly Dictionary<string, object> values = new Dictionary<string, object>();

			public AttributeSection(XmlElement element)
			{
				foreach (XmlAttribute attribute in element.Attributes)
					values[attribute.Name] = attribute.Value;
			}

			public object this[string name]
			{
				get
				{
					object value;
					lock (values)
						values.TryGetValue(name, out value);
					return value;
				}
				set
				{
					lock (values)
						values[name] = value;
				}
			}

			public bool IsPropertySupported(string name)
			{
				lock (values)
					return values.ContainsKey(name);
			}

			public object GetDefaultValue(string name)
			{
				return null;
			}
		}
	}
}
