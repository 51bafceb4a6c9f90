/*
 * Tests the tray UI module as the tray host wires it up. Each test gets a temporary folder with a
 * tray.config, a service config file beside the entry assembly, and a Status data source written
 * the way the service writes it. Attach joins a Module to a ServiceManager through TrayServices,
 * which hands back the test's TrayControl as the command-bar control, and Invoke runs File
 * commands through the module's ICommandTarget. Results are read from the tray's caption and icon,
 * from named controls of the open AccountForm, from the rewritten service config, from an
 * HttpListener on the configured port, or from an xdg-open script placed first on PATH. Pump runs
 * the Windows Forms message loop because the module's timer and dialogs tick on it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Context.Host;
using Context.Interfaces.Data;
using Context.Interfaces.Services;
using Context.Interfaces.UI.CommandBars;
using MelreLin.Communication.Model;
using MelreLin.Communication.UI;
using MelreLin.Communication.UI.Controllers;
using MelreLin.Communication.UI.Controls;
using MelreLin.Communication.UI.Forms;
using Newtonsoft.Json;
using Xunit;
using Module = MelreLin.Communication.UI.Module;

namespace MelreLin.Tests
{
	/// <summary>
	/// The tray UI module as the tray host joins it: the host services over a tray config, the
	/// tray icon as command-bar control, the File commands through the module's command target,
	/// and the service's status rows written into the shared data folder.
	/// </summary>
	[Collection("Tray UI")]
	public class UITests : IDisposable
	{
		/// <summary>
		/// xUnit creates a new instance for each test, so every test gets its own folder, status
		/// source and tray.
		/// </summary>
		private readonly string dir = Path.Combine(Path.GetTempPath(), "melrelin-ui-" + Guid.NewGuid().ToString("N"));
		private readonly string root;
		private readonly string serviceConfig;
		/// <summary>
		/// The service's HTTP port written into the service config; the ForceSync test listens on
		/// it in place of the service.
		/// </summary>
		private readonly int port;
		/// <summary>
		/// Opened over the same Data folder that tray.config names, so the module sees the rows
		/// SetStatus writes.
		/// </summary>
		private readonly IDataSource status;
		private readonly TrayControl tray = new TrayControl();
		/// <summary>
		/// Set by Attach and detached in Dispose; tests that build a TrayIconController directly
		/// leave it null.
		/// </summary>
		private Module module;

		public UITests()
		{
			root = Path.Combine(dir, "root");
			Directory.CreateDirectory(root);
			File.WriteAllText(Path.Combine(dir, "tray.config"), "<configuration><Context>" +
				"<DataSources DataFolder='" + Path.Combine(dir, "Data") + "' /><Communication StatusSource='Status' />" +
				"</Context></configuration>");

			// The module edits the service config beside the program that loads it.
			serviceConfig = Path.Combine(Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? typeof(Module).Assembly).Location), "MelreLin.Service.exe.config");
			// A free port is found the same way as in FreePort.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			port = ((IPEndPoint) listener.LocalEndpoint).Port;
			listener.Stop();
			File.WriteAllText(serviceConfig, "<configuration><Context>" +
				"<HttpServer Port='" + port + "' /><Communication StatusSource='Status' Paused='False' /><NetworkSettings AutoDetectProxy='False' />" +
				"<SkyDrive><add Name='SkyDrive' Login='user@example.com' Password='secret' /></SkyDrive>" +
				"<FileSystem><add Name='FileSystem' RootFolder='" + root + "' /></FileSystem>" +
				"</Context></configuration>");

			// The service's side of the status source.
			var schemas = new SchemaService();
			// The hub's status schema, embedded in the communication assembly, is registered for
			// every Status source.
			using (var xsd = new StreamReader(typeof(HubCommand).Assembly.GetManifestResourceStream("MelreLin.Communication.Resources.HubStatus.xsd")))
				schemas.RegisterSchema("Status.*", xsd.ReadToEnd());
			status = new DataService(Path.Combine(dir, "Data"), schemas).GetDataSource("Status");
		}

		public void Dispose()
		{
			// Detaches only when a test attached the module.
			if (module != null)
				module.Detach();
			// The service config sits beside the entry assembly, outside dir, so it must be
			// deleted on its own.
			File.Delete(serviceConfig);
			Directory.Delete(dir, true);
		}

		[Fact]
		public void TrayCaptionFollowsTheServiceStatus()
		{
			// Rows written before Attach give the first caption.
			SetStatus("Connected", "Connected to OneDrive.");
			Attach();
			// The module does not expose an ICommand service.
			Assert.Null(module.GetService(typeof(ICommand).GUID));
			Assert.Equal("Connected to OneDrive.", tray.Caption);
			// Kept to show that the icon changes along with the status.
			var connectedIcon = tray.Icon;

			SetStatus("Error", "Can't connect to OneDrive.");
			// The module applies the new status on its timer, so the message loop must run until
			// the caption changes.
			Pump(() => tray.Caption == "Can't connect to OneDrive.");
			Assert.NotSame(connectedIcon, tray.Icon);
		}

		[Theory]
		[InlineData("Init", "Starting.", "Starting.", 0, 0)]
		[InlineData("Complete", "Synchronization complete.", "Synchronization complete.", 1, 1)]
		[InlineData("Progress", "Uploading a.txt", "Uploading a.txt", 2, 8)]
		[InlineData("Connected", "Connected.", "Connected.", 3, 3)]
		[InlineData("NotConnected", "Not connected.", "Not connected.", 4, 4)]
		[InlineData("Error", "Line one of a long error text that does not fit the caption\r\nDisk full", "Disk full", 5, 5)]
		[InlineData("Error", "An error text of more than sixty-four characters and no line break at all", "An error text of more than sixty-four characters and no line...", 5, 5)]
		public void StatusRowsGiveTheCaptionAndTheIcon(string statusCode, string message, string caption, int icon, int nextIcon)
		{
			// Calling UpdateUI twice shows which states change icon on the next update: only
			// Progress moves (2, then 8). A multi-line error shows its last line, and a long
			// one-line error is shortened and ends in "...".
			SetStatus(statusCode, message);
			var images = new ModuleImages();
			// The controller gets a module that is not attached, the test's tray and the shared
			// status source.
			var controller = new TrayIconController(new Module(), tray, status, images);

			controller.UpdateUI();
			Assert.Equal(caption, tray.Caption);
			Assert.Same(images.GetIcon(icon), tray.Icon);
			controller.UpdateUI();
			Assert.Same(images.GetIcon(nextIcon), tray.Icon);
		}

		[Fact]
		public void ErrorsAreListedOnceIgnoringCaseAndANewErrorAfterAReportStartsAFreshList()
		{
			var errorModule = new Module();
			var controller = new TrayIconController(errorModule, tray, status, new ModuleImages());
			// Two error rows differ only in case, and the list keeps just the first spelling.
			SetStatus("Error", "Errors", "ErrorItem0", "Disk full", "ErrorItem1", "DISK FULL");
			controller.UpdateUI();
			Assert.Equal(new[] { "Disk full" }, errorModule.Errors);

			// After the errors are marked as reported, the same error keeps both the list and the
			// flag.
			errorModule.ErrorsSent = true;
			controller.UpdateUI();
			Assert.Equal(new[] { "Disk full" }, errorModule.Errors);
			Assert.True(errorModule.ErrorsSent);

			// A different error replaces the list and clears the flag so it can be reported again.
			SetStatus("Error", "Errors", "ErrorItem0", "Access denied");
			controller.UpdateUI();
			Assert.Equal(new[] { "Access denied" }, errorModule.Errors);
			Assert.False(errorModule.ErrorsSent);
		}

		[Fact]
		public void OpenShowsAccountRootLinkedFoldersAndErrorsAndCloseHidesTheWindow()
		{
			var target = Path.Combine(dir, "Projects");
			Directory.CreateDirectory(target);
			// A junction in the root folder to a folder outside it must be listed as the one
			// linked folder.
			JunctionPoint.Create(Path.Combine(root, "Projects"), target);
			SetStatus("Error", "Synchronization failed.", "ErrorItem0", "Can't upload a.txt");
			Attach();

			Invoke("Open");
			var form = Application.OpenForms.OfType<AccountForm>().Single();
			Assert.True(form.Visible);
			Assert.Equal("user@example.com", Find<LinkLabel>(form, "linkAccount").Text);
			Assert.Equal("Synchronization failed.", Find<Label>(form, "lblStatusMessage").Text);
			var folders = Find<GroupControl>(form, "foldersControl");
			// The main link shows the root folder's name, not its full path.
			Assert.Equal("root", folders.MainLinkText);
			var item = folders.InnerControls.OfType<ItemControl>().Single();
			Assert.Equal(Path.Combine(root, "Projects"), item.Folder);
			Assert.Equal("Can't upload a.txt", Find<GroupControl>(form, "errorsControl").InnerControls[0].Text);

			// Close hides the window without disposing it, so Visible can still be read.
			Find<Button>(form, "btnClose").PerformClick();
			Assert.False(form.Visible);
		}

		[Fact]
		public void AFolderUpdateFromAWatcherThreadAfterTheWindowIsDisposedIsDropped()
		{
			Attach();
			Invoke("Open");
			var form = Application.OpenForms.OfType<AccountForm>().Single();
			// The window is disposed while the module may still update it.
			form.Dispose();

			// The update's pool item invokes on the disposed window; an exception it lets out
			// ends the process.
			var watcher = new Thread(() => form.UpdateFoldersControlAsync(new Dictionary<string, string>()));
			watcher.Start();
			watcher.Join();
			// Gives the pool item time to run; the test passes if the process is still alive.
			Thread.Sleep(500);
		}

		[Theory]
		[InlineData("Complete", true)]
		[InlineData("Progress", false)]
		public void ForceSyncPostsTheSyncCommandToTheServiceUnlessItIsSyncing(string statusCode, bool posted)
		{
			SetStatus(statusCode, "Status");
			Attach();
			using (var service = new HttpListener())
			{
				service.Prefixes.Add("http://localhost:" + port + "/");
				service.Start();
				// The accept starts before the command, so a quick post is not missed.
				var request = service.BeginGetContext(null, null);

				Invoke("ForceSync");
				// At Complete a post must arrive within 10 s; at Progress none may arrive within 1
				// s.
				Assert.Equal(posted, request.AsyncWaitHandle.WaitOne(posted ? 10000 : 1000));
				if (posted)
				{
					var context = service.EndGetContext(request);
					HubCommand command;
					using (var reader = new StreamReader(context.Request.InputStream))
						command = JsonConvert.DeserializeObject<HubCommand>(reader.ReadToEnd());
					// Closing the response lets the module's request finish.
					context.Response.Close();
					Assert.Equal("Sync", command.Command);
					// The Sync command's address must parse as a query.
					Assert.True(new Context.Interfaces.Communication.MessageAddress(command.Address).IsQuery);
				}
			}
		}

		[Fact]
		public void PauseSyncPausesAndResumesInTheServiceConfig()
		{
			SetStatus("Complete", "Synchronization complete.");
			Attach();

			// PauseSync toggles: the first call sets Paused to True and shows the paused caption,
			// and the second restores the caption from the status and sets False.
			Invoke("PauseSync");
			Assert.Equal("Synchronization paused", tray.Caption);
			Assert.Equal("True", ReadServiceConfig("Communication/@Paused"));

			Invoke("PauseSync");
			Assert.Equal("Synchronization complete.", tray.Caption);
			Assert.Equal("False", ReadServiceConfig("Communication/@Paused"));
		}

		[Theory]
		[InlineData("BrowseFolder", null)]
		[InlineData("BrowseSkyDrive", "https://onedrive.live.com/")]
		public void BrowseCommandsStartTheOpener(string command, string address)
		{
			// A stand-in opener first on PATH records what it is asked to open.
			var opener = Path.Combine(dir, "bin");
			Directory.CreateDirectory(opener);
			// The script writes its first argument into dir/opened, so the test can read what was
			// opened.
			File.WriteAllText(Path.Combine(opener, "xdg-open"), "#!/bin/sh\necho \"$1\" > '" + Path.Combine(dir, "opened") + "'\n");
			System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(opener, "xdg-open")).WaitForExit();
			var path = Environment.GetEnvironmentVariable("PATH");
			// The ':' separator and the chmod assume a Unix PATH.
			Environment.SetEnvironmentVariable("PATH", opener + ":" + path);
			try
			{
				Attach();
				Invoke(command);
				// The opener runs as a separate process, so the test waits until the file exists.
				Pump(() => File.Exists(Path.Combine(dir, "opened")));
				// BrowseFolder must open the root folder itself, and BrowseSkyDrive the given web
				// address.
				Assert.Equal(address ?? root, File.ReadAllText(Path.Combine(dir, "opened")).Trim());
			}
			finally
			{
				// PATH is restored even when the test fails, since it is process-wide.
				Environment.SetEnvironmentVariable("PATH", path);
			}
		}

		[Fact]
		public void ChangeRootFolderSavesTheChosenFolderAndShowsIt()
		{
			var newRoot = Path.Combine(dir, "newroot");
			Directory.CreateDirectory(newRoot);
			Attach();
			Invoke("Open");
			var form = Application.OpenForms.OfType<AccountForm>().Single();

			// The folder dialog is modal, so its choice is set up first and made by a timer that
			// ticks inside the dialog's loop.
			ChooseInFolderDialog(newRoot);
			// The link opens the folder dialog. On OK the chosen folder is saved as RootFolder in
			// the service config.
			ClickLink(Find<LinkLabel>(form, "lnkChangeRootFolder"));

			Assert.Equal(newRoot, ReadServiceConfig("FileSystem/add/@RootFolder"));
			// The main link shows the name of the new root, "newroot".
			Assert.Equal("newroot", Find<GroupControl>(form, "foldersControl").MainLinkText);
		}

		[Fact]
		public void AddedFolderLinkIsListedAndRemoveDeletesOnlyTheLink()
		{
			var target = Path.Combine(dir, "Music");
			Directory.CreateDirectory(target);
			File.WriteAllText(Path.Combine(target, "song.txt"), "la");
			Attach();
			Invoke("Open");
			var form = Application.OpenForms.OfType<AccountForm>().Single();
			var folders = Find<GroupControl>(form, "foldersControl");

			ChooseInFolderDialog(target);
			// Adding the link creates root/Music pointing at the chosen folder, so song.txt can be
			// read through it.
			ClickLink(Find<LinkLabel>(form, "lnkAddFolderLink"));
			var link = Path.Combine(root, "Music");
			Assert.True(File.Exists(Path.Combine(link, "song.txt")));
			var item = folders.InnerControls.OfType<ItemControl>().Single();
			Assert.Equal(link, item.Folder);

			// Remove must delete only the link: the target and song.txt stay, and the list
			// empties.
			ClickLink(item.Controls.OfType<LinkLabel>().Single(l => l.Text == "Remove"));
			Assert.False(Directory.Exists(link));
			Assert.True(File.Exists(Path.Combine(target, "song.txt")));
			Assert.Empty(folders.InnerControls);
		}

		[Fact]
		public void CrawlListsLinksToTheirTargetsWithinTheDepthWithoutFollowingThem()
		{
			Directory.CreateDirectory(Path.Combine(root, "a", "b", "c"));
			var target = Path.Combine(dir, "target");
			Directory.CreateDirectory(Path.Combine(target, "inner"));
			// Junctions sit at depth 1 (top), 2 (a/mid) and 4 (a/b/c/deep), and one inside the
			// target points back at root, which would loop if links were followed.
			JunctionPoint.Create(Path.Combine(root, "top"), target);
			JunctionPoint.Create(Path.Combine(root, "a", "mid"), target);
			JunctionPoint.Create(Path.Combine(root, "a", "b", "c", "deep"), target);
			JunctionPoint.Create(Path.Combine(target, "inner", "beyond"), root);

			var links = new Dictionary<string, string>();
			// With depth 2, top and mid are recorded with their targets but deep is not, and
			// beyond is not reached because links are not entered. true means the map changed.
			Assert.True(JunctionPoint.CrawlReparsePoints(new DirectoryInfo(root), links, 2));
			Assert.Equal(new Dictionary<string, string> { { Path.Combine(root, "top"), target }, { Path.Combine(root, "a", "mid"), target } }, links);
			// A second crawl finds nothing new and returns false.
			Assert.False(JunctionPoint.CrawlReparsePoints(new DirectoryInfo(root), links, 2));

			// A watcher event crawls the changed path itself, which may be a new link.
			Assert.True(JunctionPoint.CrawlReparsePoints(new DirectoryInfo(Path.Combine(root, "a", "b", "c", "deep")), links, 1));
			Assert.Equal(3, links.Count);
		}

		private void Attach()
		{
			module = new Module();
			// A new ServiceManager over tray.config is wrapped so the module gets the test's tray
			// as its command-bar control.
			module.Attach(new TrayServices(new ServiceManager(Path.Combine(dir, "tray.config")), tray));
		}

		private void Invoke(string name)
		{
			var target = (ICommandTarget) module.GetService(typeof(ICommandTarget).GUID);
			// Every command the tests run must report Handled.
			Assert.Equal(CommandStatus.Handled, target.InvokeCommand(tray, new Command(name), tray));
		}

		/// <summary>Writes the rows the service's hub writes: Message, StatusCode, then name/value pairs.</summary>
		private void SetStatus(string statusCode, string message, params string[] rows)
		{
			// The table is cleared first, so only the new rows remain.
			var table = status.GetTable("Status");
			table.Clear();
			// Rows come in name/value pairs, so rows must have an even length: ("ErrorItem0",
			// "Disk full") becomes a row keyed ErrorItem0 with value "Disk full".
			var values = new[] { "Message", message, "StatusCode", statusCode }.Concat(rows).ToArray();
			for (int i = 0; i < values.Length; i += 2)
			{
				var row = table.Create(values[i]);
				row[0] = values[i];
				row[1] = values[i + 1];
				table.Update(row);
			}
			// Flushed so the module, reading through its own data service, sees the rows.
			status.Flush();
		}

		private string ReadServiceConfig(string path)
		{
			var doc = new XmlDocument();
			doc.Load(serviceConfig);
			// The path is relative to configuration/Context and ends with an attribute, so Value
			// is that attribute's text, for example "Communication/@Paused".
			return doc.SelectSingleNode("configuration/Context/" + path).Value;
		}

		/// <summary>Runs the message loop until the condition holds (the module's timer ticks in it).</summary>
		private static void Pump(Func<bool> condition)
		{
			// Runs DoEvents every 20 ms for up to 10 s; the assertion after it checks the
			// condition once more and fails if it still does not hold.
			for (var end = DateTime.Now.AddSeconds(10); !condition() && DateTime.Now < end; Thread.Sleep(20))
				Application.DoEvents();
			Assert.True(condition());
		}

		private static T Find<T>(Control form, string name) where T : Control
		{
			// Searches all nested controls, and exactly one must match the name.
			return (T) form.Controls.Find(name, true).Single();
		}

		internal static void ClickLink(LinkLabel link)
		{
			// LinkLabel has no public way to click it, so its protected OnLinkClicked is called
			// with the first link.
			typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
		}

		/// <summary>Once the next folder dialog is shown, picks the folder in its tree (Mono's: Desktop, My Computer, "/") and presses OK.</summary>
		private static void ChooseInFolderDialog(string folder)
		{
			// The timer ticks on the UI thread. Each tick looks for the last open form that
			// contains a TreeView, and the timer is disposed once the form is found.
			var timer = new System.Windows.Forms.Timer { Interval = 100 };
			timer.Tick += delegate
			{
				var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => Controls(f).OfType<TreeView>().Any());
				if (dialog == null)
					return;
				timer.Dispose();
				var tree = Controls(dialog).OfType<TreeView>().Single();
				var node = Child(Child(tree.Nodes[0], "MyComputer://"), "/");
				// Splitting on '/' means only Unix paths can be picked.
				foreach (var part in folder.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
					node = Child(node, Path.Combine(Convert.ToString(node.Tag), part));
				tree.SelectedNode = node;
				((Button) dialog.AcceptButton).PerformClick();
			};
			timer.Start();
		}

		private static TreeNode Child(TreeNode node, string tag)
		{
			// Expanding first fills in the child nodes, and exactly one child must carry the tag.
			node.Expand();
			return node.Nodes.Cast<TreeNode>().Single(n => Convert.ToString(n.Tag) == tag);
		}

		private static IEnumerable<Control> Controls(Control control)
		{
			// Lists every nested control depth-first, each followed by its own descendants.
			return control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));
		}

		/// <summary>
		/// Keeps whatever caption and icon the module sets, so tests can read them back.
		/// </summary>
		internal class TrayControl : ICommandBarControl
		{
			public string Caption { get; set; }

			public Icon Icon { get; set; }
		}

		internal class TrayServices : IServiceManager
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
				// Only the command-bar control is replaced; every other service comes from the
				// wrapped host.
				return serviceType == typeof(ICommandBarControl) ? tray : host.GetService(serviceType);
			}
		}

		internal class Command : ICommand
		{
			public Command(string name)
			{
				Name = name;
			}

			public string Group
			{
				// Every command the tests send belongs to the File group.
				get { return "File"; }
			}

			public string Name { get; private set; }
		}
	}
}
