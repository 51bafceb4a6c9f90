using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Context.Host;
using Context.Interfaces.UI.CommandBars;
using MelreLin.Communication.Model;
using MelreLin.Communication.UI.Controls;
using MelreLin.Communication.UI.Forms;
using Newtonsoft.Json;
using Xunit;
using Module = MelreLin.Communication.UI.Module;
using NodeState = MelreLin.Communication.UI.TVNativeMethods.NodeState;

namespace MelreLin.Tests
{
	/// <summary>
	/// The product site stand-in (bin/ProductSite.exe) on a free loopback port, with this
	/// process's product site addresses pointed at it.
	/// </summary>
	public class ProductSiteStandIn : IDisposable
	{
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "melrelin-site-" + Guid.NewGuid().ToString("N"));
		private readonly Process server;

		public ProductSiteStandIn()
		{
			int port = SkyDriveStandIn.FreePort();
			server = SkyDriveStandIn.Run("ProductSite.exe", port + " \"" + Folder + "\"", null);
			server.StandardOutput.ReadLine();
			// Host and port only, with no scheme.
			Environment.SetEnvironmentVariable("MELRELIN_PRODUCT_SITE", "127.0.0.1:" + port);
		}

		public void Dispose()
		{
			// The variable is cleared and the process has exited before the folder is deleted, so
			// no file in it is still held open.
			Environment.SetEnvironmentVariable("MELRELIN_PRODUCT_SITE", null);
			server.Kill();
			server.WaitForExit();
			Directory.Delete(Folder, true);
		}
	}

	/// <summary>
	/// The tray UI's dialogs as the tray host opens them through the module's File commands, with
	/// the service config beside the program, the OneDrive and product site stand-ins running.
	/// </summary>
	[Collection("Tray UI")]
	public class DialogTests : IClassFixture<SkyDriveStandIn>, IClassFixture<ProductSiteStandIn>, IDisposable
	{
		private readonly ProductSiteStandIn site;
		/// <summary>
		/// xUnit builds a new instance for each test, so each test gets its own folder; it holds
		/// tray.config, service.log and the FileSystem channel's root.
		/// </summary>
		private readonly string dir = Path.Combine(Path.GetTempPath(), "melrelin-dialogs-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Sits beside the entry assembly, or beside Module's assembly when there is no entry
		/// assembly; Attach writes it and Dispose deletes it.
		/// </summary>
		private readonly string serviceConfig;
		/// <summary>
		/// The HTTP port the service config gives; the selective sync test listens on it in place
		/// of the service.
		/// </summary>
		private readonly int port = SkyDriveStandIn.FreePort();
		private readonly UITests.TrayControl tray = new UITests.TrayControl();
		private Module module;

		public DialogTests(ProductSiteStandIn site)
		{
			this.site = site;
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, "tray.config"), "<configuration><Context>" +
				"<DataSources DataFolder='" + Path.Combine(dir, "Data") + "' /><Communication StatusSource='Status' />" +
				"</Context></configuration>");
			File.WriteAllText(Path.Combine(dir, "service.log"), "service log line");
			serviceConfig = Path.Combine(Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? typeof(Module).Assembly).Location), "MelreLin.Service.exe.config");

			// Connect runs from the program's folder.
			var connect = "MelreLin.Communication.Connect.exe";
			// Copies the exe from the repository's bin folder, three levels above the test
			// assembly, overwriting any earlier copy.
			File.Copy(Path.Combine(Path.GetDirectoryName(typeof(DialogTests).Assembly.Location), "..", "..", "..", "bin", connect), Path.Combine(Path.GetDirectoryName(serviceConfig), connect), true);
		}

		public void Dispose()
		{
			// module stays null in tests that never call Attach, such as the exit code theory.
			if (module != null)
				module.Detach();
			File.Delete(serviceConfig);
			Directory.Delete(dir, true);
		}

		[Fact]
		public void SignInSavesOnlyAWorkingAccountAndAFirstSignInGoesOnToTheOptions()
		{
			Attach("", "");
			var messages = new List<string>();
			bool optionsShown = false;
			WhenShown<LoginForm>(form =>
			{
				form.uiTxtAccount.Text = SkyDriveStandIn.Account;
				// The attempts run in order: empty gives the prompt, "wrong" gives the 401 connect
				// message, and the real password closes the dialog with OK.
				foreach (var password in new[] { "", "wrong", SkyDriveStandIn.Password })
				{
					form.uiTxtPassword.Text = password;
					Find<Button>(form, "uiBtnOK").PerformClick();
					if (password != SkyDriveStandIn.Password)
						messages.Add(form.uiLblMessage.Text);
					if (password == "wrong")
						messages.Add("saved: " + ReadServiceConfig("SkyDrive/add/@Login"));
				}
				messages.Add(Convert.ToString(form.DialogResult));
			});
			WhenShown<FirstRunOptionsForm>(form =>
			{
				optionsShown = true;
				form.Close();
			});

			Invoke("Login");

			Assert.Equal(new[] { "Enter the account and the password.", LoginForm.GetConnectMessage(401), "saved: ", "OK" }, messages);
			Assert.True(optionsShown);
			// Rereads the file so the assertions check what was saved, not only what the module
			// holds in memory.
			module.Config.ReadConfigFile();
			Assert.Equal(SkyDriveStandIn.Account, module.Config.Username);
			Assert.Equal(SkyDriveStandIn.Password, module.Config.Password);
			// Saving the account asked the product site for a customer ticket.
			Assert.Contains(module.Config.CustomerTicket, File.ReadAllText(Path.Combine(site.Folder, "customers.txt")));
		}

		/// <summary>
		/// Maps an exit code of the Connect program to the message the login dialog shows; the row
		/// with code 1 expects the code quoted in a general message.
		/// </summary>
		[Theory]
		// Unix keeps the low byte of an exit code: 401 arrives as 145.
		[InlineData(401, "The account or the password is not correct.")]
		[InlineData(145, "The account or the password is not correct.")]
		[InlineData(407, "The proxy server needs a valid proxy user name and password.")]
		[InlineData(3001, "The account uses two-step verification: sign in with an app password.")]
		[InlineData(1, "Can't connect to OneDrive (error 1). Check the Internet connection and the proxy.")]
		public void ConnectExitCodesTellTheUserWhy(int exitCode, string message)
		{
			Assert.Equal(message, LoginForm.GetConnectMessage(exitCode));
		}

		/// <summary>
		/// Each row gives the direction and first run buttons to pick and the expected SkyDrive
		/// Filter, FileSystem Filter and FirstRunFilter of both channels.
		/// </summary>
		[Theory]
		[InlineData("uiRbFromTo", "uiRbAllFiles", "Docs/*", "*", "")]
		[InlineData("uiRbToFrom", "uiRbStructure", "*", "Docs/*", "<*/")]
		[InlineData("uiRbBidirectional", "uiRbNone", "Docs/*", "Docs/*", "*")]
		public void OptionsAreSavedAsTheFiltersOfBothChannelsAndReadBack(string direction, string firstRun, string skyDriveFilter, string fileSystemFilter, string firstRunFilter)
		{
			Attach(SkyDriveStandIn.Account, SkyDriveStandIn.Password);
			WhenShown<FirstRunOptionsForm>(form =>
			{
				Find<RadioButton>(form, direction).Checked = true;
				Find<RadioButton>(form, firstRun).Checked = true;
				Find<CheckBox>(form, "uiChkCombineFirstRunFilter").Checked = false;
				// Unchecking the "disabled" box is what makes LongPath read "True" below.
				Find<CheckBox>(form, "uiChkLongPathDisabled").Checked = false;
				Find<CheckBox>(form, "uiSyncHiddenFiles").Checked = true;
				Find<Button>(form, "uiBtnOK").PerformClick();
			});
			Invoke("Options");

			foreach (var channel in new[] { "SkyDrive", "FileSystem" })
			{
				Assert.Equal(channel == "SkyDrive" ? skyDriveFilter : fileSystemFilter, ReadServiceConfig(channel + "/add/@Filter"));
				Assert.Equal(firstRunFilter, ReadServiceConfig(channel + "/add/@FirstRunFilter"));
				Assert.Equal("False", ReadServiceConfig(channel + "/add/@CombineFirstRunFilter"));
			}
			Assert.Equal("True", ReadServiceConfig("FileSystem/add/@LongPath"));
			Assert.Equal("True", ReadServiceConfig("FileSystem/add/@HiddenFiles"));

			var checkedNames = new List<string>();
			// Opens the dialog a second time and records which of the two chosen buttons it shows
			// as checked, so the saved filters must read back as the same choices.
			WhenShown<FirstRunOptionsForm>(form =>
			{
				checkedNames.AddRange(form.Controls.Find(direction, true).Concat(form.Controls.Find(firstRun, true)).Cast<RadioButton>().Where(r => r.Checked).Select(r => r.Name));
				form.Close();
			});
			Invoke("Options");
			Assert.Equal(new[] { direction, firstRun }, checkedNames);
		}

		[Fact]
		public void SelectiveSyncListsTheOneDriveFoldersThroughTheServiceAndFlipsThemInTheFilter()
		{
			Attach(SkyDriveStandIn.Account, SkyDriveStandIn.Password);
			// Keys are the Receive addresses: "?" for the root and "Docs/?" for the children of
			// Docs; the root names are given unsorted, and the tree must list them sorted.
			var folders = new Dictionary<string, string[]> { { "?", new[] { "Music", "Docs" } }, { "Docs/?", new[] { "Keep", "Old" } } };
			var asked = new List<string>();
			using (var service = new HttpListener())
			{
				// Answers the Receive command as the service's HTTP port does.
				service.Prefixes.Add("http://localhost:" + port + "/");
				service.Start();
				// Runs in the background until the using block disposes the listener, which makes
				// GetContext throw HttpListenerException and ends the loop.
				new Thread(() =>
				{
					try
					{
						while (true)
						{
							var context = service.GetContext();
							HubCommand command;
							using (var reader = new StreamReader(context.Request.InputStream))
								command = JsonConvert.DeserializeObject<HubCommand>(reader.ReadToEnd());
							asked.Add(command.Channel + " " + command.Command + " " + command.Address);
							// The result carries the command's Id back as CommandId.
							var answer = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new HubCommandResult { CommandId = command.Id, Items = folders[command.Address] }));
							context.Response.OutputStream.Write(answer, 0, answer.Length);
							context.Response.Close();
						}
					}
					catch (HttpListenerException)
					{
						// The listener is closed.
					}
				}) { IsBackground = true }.Start();

				using (var form = new SelectiveSyncForm(module, ""))
				{
					form.Show();
					var tree = form.uiTree;
					Assert.Equal(new[] { "Docs", "Music" }, tree.Nodes.Cast<TreeNode>().Select(n => n.Text));
					var docs = tree.Nodes[0];
					// Loads the children of Docs, which sends the second Receive request.
					form.LoadChildren(docs);
					var keep = docs.Nodes[0];
					Assert.Equal("Docs/Keep", keep.FullPath);

					form.Toggle(docs);
					Assert.Equal("Docs/*", form.Filter);
					Assert.Equal(NodeState.Unchecked, form.GetState(keep));
					form.Toggle(keep);
					Assert.Equal("Docs/*|<Docs/Keep/*", form.Filter);
					Assert.Equal(new[] { NodeState.Grayed, NodeState.Checked, NodeState.Unchecked, NodeState.Checked },
						new[] { docs, keep, docs.Nodes[1], tree.Nodes[1] }.Select(form.GetState).ToArray());
					form.Toggle(docs);
					Assert.Equal("", form.Filter);
				}
			}
			// Only two requests: the root when the form opened, then Docs from LoadChildren.
			Assert.Equal(new[] { "SkyDrive Receive ?", "SkyDrive Receive Docs/?" }, asked);
		}

		[Fact]
		public void AboutShowsTheProductNameAndVersion()
		{
			Attach("", "");
			string text = null;
			WhenShown<AboutForm>(form =>
			{
				text = form.uiLblProduct.Text;
				Find<Button>(form, "uiBtnOK").PerformClick();
			});
			Invoke("About");
			Assert.Equal("melreLin for OneDrive\nVersion 2.3.0", text);
		}

		[Fact]
		public void ReportTheseErrorsSendsThemWithTheTicketAndTheLogAndClearsTheList()
		{
			Attach(SkyDriveStandIn.Account, SkyDriveStandIn.Password);
			// A save with an account and no ticket asks the customer service for one.
			module.Config.SaveConfigFile(false, false);
			var ticket = ReadServiceConfig("CustomerService/@CustomerTicket");
			Assert.NotEmpty(ticket);
			module.Errors.Add("Can't upload a.txt");
			module.Errors.Add("Disk full");
			Invoke("Open");
			// Open leaves the account form open after the command returns; Single needs exactly
			// one such form.
			var form = Application.OpenForms.OfType<AccountForm>().Single();
			var errors = Find<GroupControl>(form, "errorsControl");
			Assert.True(errors.Visible);
			Assert.True(Find<LinkLabel>(form, "lnkReportError").Enabled);

			UITests.ClickLink(Find<LinkLabel>(errors, "lnkMain"));

			var report = File.ReadAllText(Directory.GetFiles(Path.Combine(site.Folder, "reports")).Single(f => File.ReadAllText(f).Contains(ticket)));
			// The errors appear in the order they were added, one per line.
			Assert.Contains("Can't upload a.txt" + Environment.NewLine + "Disk full", report);
			Assert.Contains("service log line", report);
			Assert.True(module.ErrorsSent);
			Assert.False(errors.Visible);
		}

		private void Attach(string login, string password)
		{
			// Rewrites the whole config on each call: the nlog target points at this test's
			// service.log, and the CustomerTicket is empty so the next save asks the product site
			// for one.
			File.WriteAllText(serviceConfig, "<configuration><Context>" +
				"<nlog xmlns='http://www.nlog-project.org/schemas/NLog.xsd'><targets><target><target fileName='" + Path.Combine(dir, "service.log") + "' /></target></targets></nlog>" +
				"<HttpServer Port='" + port + "' /><Communication StatusSource='Status' Paused='False' /><NetworkSettings AutoDetectProxy='False' />" +
				"<CustomerService CustomerTicket='' Created='' />" +
				"<SkyDrive><add Name='SkyDrive' Login='" + login + "' Password='" + password + "' Filter='Docs/*' FirstRunFilter='' CombineFirstRunFilter='True' /></SkyDrive>" +
				"<FileSystem><add Name='FileSystem' RootFolder='" + dir + "' Filter='Docs/*' FirstRunFilter='' CombineFirstRunFilter='True' LongPath='False' HiddenFiles='False' /></FileSystem>" +
				"</Context></configuration>");
			module = new Module();
			module.Attach(new UITests.TrayServices(new ServiceManager(Path.Combine(dir, "tray.config")), tray));
		}

		private void Invoke(string name)
		{
			var target = (ICommandTarget) module.GetService(typeof(ICommandTarget).GUID);
			Assert.Equal(CommandStatus.Handled, target.InvokeCommand(tray, new UITests.Command(name), tray));
		}

		private string ReadServiceConfig(string path)
		{
			var doc = new XmlDocument();
			doc.Load(serviceConfig);
			// Returns the selected node's Value, so the path must end in an attribute (@...); for
			// an element, Value is null.
			return doc.SelectSingleNode("configuration/Context/" + path).Value;
		}

		/// <summary>Once a dialog of the type is shown, acts on it; a dialog still open afterwards is cancelled.</summary>
		private static void WhenShown<T>(Action<T> act) where T : Form
		{
			// A Windows Forms timer ticks on the UI thread's message loop, including the loop of a
			// modal dialog opened by Invoke, so it can act while Invoke waits.
			var timer = new System.Windows.Forms.Timer { Interval = 100 };
			timer.Tick += delegate
			{
				var form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
				if (form == null)
					return;
				// Disposed before acting, so the action runs only once even if more ticks arrive
				// during it.
				timer.Dispose();
				try
				{
					act(form);
				}
				finally
				{
					// A modal form whose DialogResult was set can still be visible until its
					// handler returns, so it is not closed a second time.
					if (form.Visible && form.DialogResult == DialogResult.None)
						form.Close();
				}
			};
			timer.Start();
		}

		private static T Find<T>(Control form, string name) where T : Control
		{
			// Searches all nested controls; Single throws when the name is missing or appears
			// twice.
			return (T) form.Controls.Find(name, true).Single();
		}
	}
}
