// Stands in for the host framework's tray program, which is not part of this repository: it reads
// its .exe.config into the host services it shares with the service stand-in (the data service
// over the same DataSources folder, the log, the configuration), attaches the tray UI module with
// a NotifyIcon as the module's command-bar control, and sends the File commands of the icon's
// click and menu to the module's command target. Where no tray area is shown (Xvfb), the command
// names on the command line are invoked in order as clicks would be ("MelreLin.TrayIcon.exe Open").
using System;
using System.Drawing;
using System.Windows.Forms;
using Context.Host;
using Context.Interfaces.Services;
using Context.Interfaces.UI.CommandBars;
using MelreLin.Communication.UI;

namespace MelreLin.TrayIcon
{
	internal static class Program
	{
		private static readonly string[,] MenuCommands =
		{
			{ "Open", "Open melreLin" },
			{ "Login", "Connect to OneDrive..." },
			{ "ForceSync", "Sync now" },
			{ "PauseSync", "Pause or resume sync" },
			{ "BrowseSkyDrive", "Browse OneDrive website" },
			{ "BrowseFolder", "Open root folder" },
			{ "Options", "Options..." },
			{ "About", "About..." }
		};

		[STAThread]
		private static void Main(string[] args)
		{
			var host = new ServiceManager(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
			using (var tray = new TrayControl())
			{
				var module = new Module();
				module.Attach(new TrayServices(host, tray));
				var target = (ICommandTarget) module.GetService(typeof(ICommandTarget).GUID);

				var menu = new ContextMenu();
				for (int i = 0; i < MenuCommands.GetLength(0); i++)
				{
					var name = MenuCommands[i, 0];
					menu.MenuItems.Add(MenuCommands[i, 1], delegate { Invoke(target, tray, name); });
				}
				menu.MenuItems.Add("-");
				menu.MenuItems.Add("Exit", delegate { Application.Exit(); });
				tray.NotifyIcon.ContextMenu = menu;
				tray.NotifyIcon.MouseClick += (sender, e) =>
				{
					if (e.Button == MouseButtons.Left)
						Invoke(target, tray, "TrayIcon");
				};

				EventHandler started = null;
				started = delegate
				{
					Application.Idle -= started;
					foreach (var name in args)
						Invoke(target, tray, name);
				};
				Application.Idle += started;

				Application.Run();
				module.Detach();
			}
			host.Dispose();
		}

		private static void Invoke(ICommandTarget target, ICommandBarControl control, string name)
		{
			target.InvokeCommand(control, new Command("File", name), control);
		}

		/// <summary>The host's services, plus the tray icon as the module's command-bar control.</summary>
		private class TrayServices : IServiceManager
		{
			private readonly IServiceManager host;
			private readonly TrayControl tray;

			public TrayServices(IServiceManager host, TrayControl tray)
			{
				this.host = host;
				this.tray = tray;
			}

			public object GetService(Type serviceType)
			{
				return serviceType == typeof(ICommandBarControl) ? tray : host.GetService(serviceType);
			}
		}

		/// <summary>The notification-area icon; each new caption is also written to standard output.</summary>
		private class TrayControl : ICommandBarControl, IDisposable
		{
			public readonly NotifyIcon NotifyIcon = new NotifyIcon();

			public string Caption
			{
				set
				{
					NotifyIcon.Text = value;
					Console.WriteLine("Caption: {0}", value);
				}
			}

			public Icon Icon
			{
				set
				{
					NotifyIcon.Icon = value;
					NotifyIcon.Visible = true;
				}
			}

			public void Dispose()
			{
				NotifyIcon.Dispose();
			}
		}

		private class Command : ICommand
		{
			public Command(string group, string name)
			{
				Group = group;
				Name = name;
			}

			public string Group { get; private set; }

			public string Name { get; private set; }
		}
	}
}
