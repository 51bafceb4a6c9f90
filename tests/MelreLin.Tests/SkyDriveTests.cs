/*
 * Tests the OneDrive client, the Connect program and the SkyDrive channel against
 * SkyDriveServer.exe, started by the SkyDriveStandIn fixture. The fixture runs the server on a
 * free loopback port with a fixed account and a temporary storage folder. It then sets the
 * process-wide ServiceAddress variable, so every SkyDriveClient created later in this process
 * talks to it. xUnit creates one fixture for the SkyDriveTests class, and each test creates root
 * folders with GUID names so that items from different tests never meet. Run and FreePort are also
 * used by ServiceTests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Context.Host;
using Context.Interfaces.Communication;
using Context.Interfaces.Configuration;
using Context.Interfaces.Data;
using Context.Interfaces.Services;
using MelreLin.Communication.Channels;
using MelreLin.Communication.Configuration;
using MelreLin.Communication.Net;
using MelreLin.Communication.SkyDrive.Client;
using Xunit;

// The stand-in addresses are set for the whole process, so test classes take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelreLin.Tests
{
	/// <summary>
	/// The stand-in OneDrive service (bin/SkyDriveServer.exe) on a free loopback port, with the
	/// service addresses of this process pointed at it.
	/// </summary>
	public class SkyDriveStandIn : IDisposable
	{
		/// <summary>
		/// The one account the server is started with; Connected and the test configs sign in with
		/// these values.
		/// </summary>
		public const string Account = "user@example.com";
		public const string Password = "secret";
		public readonly string Url;
		/// <summary>
		/// The server's storage folder, deleted by Dispose once the server has exited.
		/// </summary>
		private readonly string folder = Path.Combine(Path.GetTempPath(), "melrelin-onedrive-" + Guid.NewGuid().ToString("N"));
		private readonly Process server;

		public SkyDriveStandIn()
		{
			int port = FreePort();
			Url = "http://127.0.0.1:" + port;
			// Arguments are port, account, password and the quoted storage folder.
			server = Run("SkyDriveServer.exe", string.Format("{0} {1} {2} \"{3}\"", port, Account, Password, folder), null);
			// A null first line means the server ended without printing anything, so its error
			// output goes into the exception.
			if (server.StandardOutput.ReadLine() == null)
				throw new InvalidOperationException("SkyDriveServer did not start: " + server.StandardError.ReadToEnd());
			// Set only after the server is ready. Children started by Run with a null URL inherit
			// this value.
			Environment.SetEnvironmentVariable(ServiceAddress.Variable, Url);
		}

		public static int FreePort()
		{
			// Binding to port 0 lets the system pick a free port, which is then released and
			// returned for a later bind.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>
		/// Starts a program of bin/, under Mono when the tests run there.
		/// </summary>
		public static Process Run(string exe, string args, string oneDriveUrl)
		{
			// bin is three folders up from the test assembly, as in Service.
			string path = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(SkyDriveStandIn).Assembly.Location), "..", "..", "..", "bin", exe));
			bool mono = Type.GetType("Mono.Runtime") != null;
			// Under Mono the quoted exe path comes before the arguments passed to "mono".
			ProcessStartInfo info = new ProcessStartInfo(mono ? "mono" : path, mono ? "\"" + path + "\" " + args : args);
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			// A null URL leaves the variable as inherited from this process.
			if (oneDriveUrl != null)
				info.EnvironmentVariables[ServiceAddress.Variable] = oneDriveUrl;
			return Process.Start(info);
		}

		public void Dispose()
		{
			// Waits for exit before deleting the folder the server writes into.
			server.Kill();
			server.WaitForExit();
			server.Dispose();
			Directory.Delete(folder, true);
		}
	}

	public class SkyDriveTests : IClassFixture<SkyDriveStandIn>
	{
		private readonly SkyDriveStandIn standIn;

		public SkyDriveTests(SkyDriveStandIn standIn)
		{
			this.standIn = standIn;
		}

		private static SkyDriveClient Connected()
		{
			SkyDriveClient client = new SkyDriveClient();
			client.Connect(SkyDriveStandIn.Account, SkyDriveStandIn.Password, null, null);
			return client;
		}

		/// <summary>
		/// Takes ownership of the stream and disposes it after copying.
		/// </summary>
		private static byte[] ReadAll(Stream stream)
		{
			using (stream)
			using (MemoryStream copy = new MemoryStream())
			{
				stream.CopyTo(copy);
				return copy.ToArray();
			}
		}

		// Exit codes are compared modulo 256: Linux keeps only their low byte.
		[Theory]
		[InlineData(SkyDriveStandIn.Password, true, 0)]
		[InlineData("wrong", true, 401)]
		[InlineData(null, true, 400)]
		[InlineData(SkyDriveStandIn.Password, false, 1)]
		public void ConnectExitsWithTheSignInResult(string password, bool serviceUp, int exitCode)
		{
			string log = Path.Combine(Path.GetTempPath(), "melrelin-connect-" + Guid.NewGuid().ToString("N") + ".log");
			// With a null password only the account is passed, with no log path, and exit code 400
			// is expected; otherwise the password and a quoted log path follow.
			string args = password == null ? SkyDriveStandIn.Account : string.Format("{0} {1} \"{2}\"", SkyDriveStandIn.Account, password, log);
			// When the service is meant to be down, Connect is pointed at a free port no one
			// listens on, expecting exit code 1.
			using (Process connect = SkyDriveStandIn.Run("MelreLin.Communication.Connect.exe", args, serviceUp ? standIn.Url : "http://127.0.0.1:" + SkyDriveStandIn.FreePort()))
			{
				connect.WaitForExit();
				Assert.Equal(exitCode % 256, connect.ExitCode % 256);
			}
			// Each case that passes a password must leave a non-empty log.
			if (password != null)
			{
				Assert.NotEmpty(File.ReadAllText(log));
				File.Delete(log);
			}
		}

		[Fact]
		public void ClientCreatesUploadsDownloadsRenamesMovesAndDeletes()
		{
			using (SkyDriveClient client = Connected())
			{
				// A GUID name keeps this root folder apart from the folders of other tests on the
				// shared server.
				WebFolderInfo root = client.CreateRootWebFolder(Guid.NewGuid().ToString("N"), WebFolderCategoryType.Documents, WebFolderItemShareType.Private);
				WebFolderInfo sub = client.CreateSubWebFolder("sub", root);
				Assert.Contains(client.ListRootWebFolders(), i => i.ResourceId == root.ResourceId && i.Path == root.Path);

				// More than one fragment, so progress comes twice; a handler that cancels stops the upload.
				byte[] data = new byte[4 * 1024 * 1024 + 1000];
				// A fixed seed gives the same bytes on every run. 4 MiB + 1000 bytes make a full
				// first fragment and a 1000-byte second one.
				new Random(1).NextBytes(data);
				DateTime modified = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
				var progress = new System.Collections.Generic.List<long>();
				bool cancel = false;
				client.UploadWebFileProgress += (sender, e) =>
				{
					progress.Add(e.BytesSent);
					e.Cancel = cancel;
				};
				// The name holds ';', '=', a space, '#' and '%' so that escaping is tested; the
				// stored path must keep them unchanged.
				client.UploadWebFileBits("a;b=c #%\u2024.txt", "skydrive://a.txt", sub, new MemoryStream(data), modified);
				// Progress reports cumulative bytes: 4194304 after the first fragment, then
				// 4195304.
				Assert.Equal(new long[] { 4 * 1024 * 1024, data.Length }, progress);
				cancel = true;
				// With cancel set, the first progress event cancels, and the upload throws. The
				// Single below then shows that no c.txt was left behind.
				Assert.Throws<InvalidOperationException>(() => client.UploadWebFileBits("c.txt", null, sub, new MemoryStream(data), modified));

				WebFileInfo file = (WebFileInfo)client.ListSubWebFolderItems(sub).Single();
				Assert.Equal(root.Path + "/sub/a;b=c #%\u2024.txt", file.Path);
				Assert.Equal(modified, file.DateModified);
				Assert.Equal(data, ReadAll(client.DownloadWebFile(file)));
				Assert.Equal(data, ReadAll(client.DownloadWithAPI2(file)));
				// Three download routes must all return the same bytes.
				Assert.Equal(data, ReadAll(client.DownloadItem(sub, file)));

				client.RenameWebFolderItem(file, "b.txt");
				client.MoveWebFolderItem(file, root);
				// Rename and move update the Path of the same file object, giving root/b.txt.
				Assert.Equal(root.Path + "/b.txt", file.Path);
				Assert.Equal(new[] { "b.txt", "sub" }, client.ListSubWebFolderItems(root).Select(i => i.Name));

				client.DeleteWebFile(file, root);
				client.DeleteWebFolder(sub, root);
				Assert.Empty(client.ListSubWebFolderItems(root));
				// A root folder is deleted with a null parent.
				client.DeleteWebFolder(root, null);
				Assert.DoesNotContain(client.ListRootWebFolderItems(), i => i.ResourceId == root.ResourceId);
			}
		}

		[Theory]
		[InlineData("sign in with a wrong password", "401")]
		[InlineData("create a folder that exists", "403")]
		[InlineData("rename onto a taken name", "\"code\":1000")]
		[InlineData("delete an item that is gone", "\"code\":3000")]
		[InlineData("download a file that is gone", "404")]
		public void FailuresCarryTheTextsTheChannelMatches(string failure, string text)
		{
			using (SkyDriveClient client = Connected())
			{
				// Each case gets a fresh folder holding a one-byte a.txt.
				WebFolderInfo folder = client.CreateRootWebFolder(Guid.NewGuid().ToString("N"), WebFolderCategoryType.None, WebFolderItemShareType.Private);
				WebFileInfo file = client.UploadWebFileBits("a.txt", null, folder, new MemoryStream(new byte[] { 1 }), DateTime.UtcNow);
				// Record.Exception returns null when nothing throws, so NotNull below asserts that
				// the step failed.
				Exception e = Record.Exception(() =>
				{
					switch (failure)
					{
						case "sign in with a wrong password":
							new SkyDriveClient().Connect(SkyDriveStandIn.Account, "wrong", null, null);
							break;
						case "create a folder that exists":
							client.CreateRootWebFolder(folder.Name, WebFolderCategoryType.None, WebFolderItemShareType.Private);
							break;
						case "rename onto a taken name":
							client.CreateSubWebFolder("b", folder);
							// Renaming a.txt to "B" while a folder "b" exists must fail, so a name
							// that differs only in case counts as taken.
							client.RenameWebFolderItem(file, "B");
							break;
						case "delete an item that is gone":
							client.DeleteWebFile(file, folder);
							// The second delete is the one that must fail.
							client.DeleteWebFile(file, folder);
							break;
						case "download a file that is gone":
							client.DeleteWebFile(file, folder);
							// The stream is disposed in case the download does not throw.
							client.DownloadWebFile(file).Dispose();
							break;
					}
				});
				Assert.NotNull(e);
				// The message must contain the status code or the JSON code field listed for the
				// case.
				Assert.Contains(text, e.Message);
			}
		}

		[Fact]
		public void ChannelRenameMovesTheRowsOfTheRenamedItemOnly()
		{
			string name = Guid.NewGuid().ToString("N");
			string folder = Path.Combine(Path.GetTempPath(), "melrelin-channel-" + name);
			Directory.CreateDirectory(folder);
			using (SkyDriveClient client = Connected())
			{
				WebFolderInfo root = client.CreateRootWebFolder(name, WebFolderCategoryType.Documents, WebFolderItemShareType.Private);
				// a.txt.bak starts with the full name of a.txt, so the rename must move only the
				// exact item's rows.
				foreach (string file in new[] { "a.txt", "a.txt.bak" })
					client.UploadWebFileBits(file, null, root, new MemoryStream(new byte[] { 1 }), DateTime.UtcNow);
			}
			string config = Path.Combine(folder, "MelreLin.Service.exe.config");
			// The config gives the channel only a data folder and a SkyDrive section with the
			// account and a short check interval.
			File.WriteAllText(config, "<configuration><Context><DataSources DataFolder='" + Path.Combine(folder, "Data") + "' />" +
				"<SkyDrive DataSource='SkyDrive'><add Name='SkyDrive' Login='" + SkyDriveStandIn.Account + "' Password='" + SkyDriveStandIn.Password + "' CheckInterval='0.02' /></SkyDrive>" +
				"</Context></configuration>");
			var host = new ServiceManager(config);
			((ConfigurationManager) host.GetService(typeof(IConfigurationManager))).AddSections(new IConfigurationSection[] { new SkyDriveSection() });
			var contexts = (IContextService) host.GetService(typeof(IContextService));
			using (contexts.CreateScope("Communication"))
			using (contexts.CreateScope("SkyDrive"))
			using (contexts.CreateScope("SkyDrive"))
			using (var channel = new SkyDriveCommunicationChannel(contexts.Current))
			{
				// The first scan, which fills the table.
				var scan = System.Threading.Tasks.Task.Run(() =>
				{
					var seen = new System.Collections.Generic.List<string>();
					string[] batch;
					while (!seen.Contains(name + "/a.txt.bak") && (batch = channel.Listen()) != null)
						seen.AddRange(batch);
				});
				Assert.True(scan.Wait(60000));
				// The address is the channel prefix, the old path, "Rename" and the new path,
				// joined by '|'.
				Assert.True(channel.Send(new SimpleMessage { Command = "Rename" }, channel.Prefix + name + "/a.txt|Rename|" + name + "/b.txt"));
				var table = ((IDataService) host.GetService(typeof(IDataService))).GetDataSource("SkyDrive").GetTable("SkyDrive");
				// Under the test folder the table must now hold the folder row, a.txt.bak
				// unchanged, and b.txt in place of a.txt.
				Assert.Equal(new[] { name + "/", name + "/a.txt.bak", name + "/b.txt" }, table.Select(row => Convert.ToString(row[0])).Where(p => p.StartsWith(name)).OrderBy(p => p));
				// Listening is stopped before the channel is disposed and before the host is
				// disposed.
				channel.StopListen();
			}
			host.Dispose();
			Directory.Delete(folder, true);
		}

		// Names may hold ';' and '=', and the table keeps items in this text form.
		[Theory]
		[InlineData("Folder", "a;b=c")]
		[InlineData("Photo", ";;=;")]
		[InlineData("File", "")]
		public void TextFormReadsBackWhatItWrote(string type, string name)
		{
			// The item is created from its type name, and GetTypeName on the read item must give
			// the same name back.
			WebFolderItemInfo item = WebFolderItemInfo.Create(type);
			item.Name = name;
			// The path also holds '=' and ';', and for the "File" case it ends with the empty
			// name.
			item.Path = "/x=1;/" + name;
			item.ResourceId = "ABC!12";
			item.Size = 42;
			item.Complete = true;
			// The extra 1234567 ticks (0.1234567 s) check that sub-second precision survives the
			// text form.
			item.DateModified = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc).AddTicks(1234567);
			StringBuilder text = new StringBuilder();
			item.ToString(text);

			WebFolderItemInfo read = WebFolderItemInfo.FromString(text.ToString());
			Assert.Equal(type, read.GetTypeName());
			Assert.Equal(item.IsFolder, read.IsFolder);
			// DateAdded is never set, so it must read back as null.
			Assert.Equal(new object[] { name, item.Path, "ABC!12", 42L, true, item.DateModified, null },
				new object[] { read.Name, read.Path, read.ResourceId, read.Size, read.Complete, read.DateModified, read.DateAdded });
			Assert.Null(read.Errors);
			// Empty text reads back as no item at all.
			Assert.Null(WebFolderItemInfo.FromString(""));
		}
	}
}
