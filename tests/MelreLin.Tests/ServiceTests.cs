/*
 * End-to-end tests that copy the built service into a temporary app folder, run it as a child
 * process next to a SkyDriveServer.exe process, and check that files changed on either side show
 * up on the other. The nested Service class builds root/, cloud/ and app/ under one temporary
 * folder, rewrites app's config through Configure (also while the service runs), and reads the
 * Status and Index tables the service keeps under app/Data. Tests drive the service through file
 * changes, config rewrites and JSON commands posted to its HTTP port. The download test instead
 * hosts the module in this process against an HttpListener. Every wait is a poll of at most 90 s,
 * so a sync that never happens ends in an assertion that shows the actual tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using Context.Host;
using Context.Interfaces.AutoUpdate;
using Context.Interfaces.Communication;
using MelreLin.Communication;
using MelreLin.Communication.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MelreLin.Tests
{
	/// <summary>
	/// The service host (a copy of bin/ with its default config set to a root folder and the
	/// stand-in OneDrive) runs the communication module; results are read from the root folder,
	/// the stand-in's folder and the status and index the service writes.
	/// </summary>
	public class ServiceTests
	{
		[Fact]
		public void ChangesOnEitherSideReachTheOther()
		{
			// Dispose kills the service and SkyDriveServer.exe and deletes the whole temporary
			// folder, even when an assertion fails.
			using (var service = new Service())
			{
				// Both sides are seeded before Start, so the first scans of both channels find
				// these items.
				service.Write(service.Root, "docs/a.txt", "a");
				service.Write(service.Cloud, "remote/r.txt", "r");
				service.Start();
				// Expected trees are listed in Tree's ordinal order, with folders ending in '/';
				// "docs/" sorts before "docs/a.txt" because '/' comes before letters.
				service.WaitForTree(service.Cloud, "docs/", "docs/a.txt", "remote/", "remote/r.txt");
				service.WaitForTree(service.Root, "docs/", "docs/a.txt", "remote/", "remote/r.txt");

				service.Write(service.Root, "docs/a.txt", "a2");
				service.Write(service.Root, "docs/b.txt", "b");
				// A move out of remote/ into docs/ must arrive as a move: remote/ stays on the
				// cloud side as an empty folder and r.txt appears under docs/.
				File.Move(Path.Combine(service.Root, "remote/r.txt"), Path.Combine(service.Root, "docs/r.txt"));
				service.WaitForTree(service.Cloud, "docs/", "docs/a.txt", "docs/b.txt", "docs/r.txt", "remote/");
				// The tree alone does not show new content, so the changed text of a.txt is
				// checked separately.
				service.WaitForText(Path.Combine(service.Cloud, "docs/a.txt"), "a2");

				// A folder rename, a delete inside the renamed folder and a folder delete happen
				// in one burst, and the cloud must end with only papers/a.txt and papers/r.txt.
				Directory.Move(Path.Combine(service.Root, "docs"), Path.Combine(service.Root, "papers"));
				File.Delete(Path.Combine(service.Root, "papers/b.txt"));
				Directory.Delete(Path.Combine(service.Root, "remote"));
				service.WaitForTree(service.Cloud, "papers/", "papers/a.txt", "papers/r.txt");

				// The same kinds of change now start on the cloud side and must reach the root
				// folder.
				service.Write(service.Cloud, "papers/c.txt", "c");
				File.Move(Path.Combine(service.Cloud, "papers/r.txt"), Path.Combine(service.Cloud, "r.txt"));
				File.Delete(Path.Combine(service.Cloud, "papers/a.txt"));
				service.WaitForTree(service.Root, "papers/", "papers/c.txt", "r.txt");

				// A content change keeps the tree as it is, so only the later text check can see
				// it.
				service.Write(service.Cloud, "papers/c.txt", "c2");
				// OneDrive dates the folder of a changed file anew, which is how its scans find the change.
				Directory.SetLastWriteTimeUtc(Path.Combine(service.Cloud, "papers"), DateTime.UtcNow);
				// This delete comes after the folder date is set, so the next scan sees both
				// changes.
				File.Delete(Path.Combine(service.Cloud, "r.txt"));
				service.WaitForTree(service.Root, "papers/", "papers/c.txt");
				service.WaitForText(Path.Combine(service.Root, "papers/c.txt"), "c2");

				// A folder rename on the cloud side must reach the root as the same folder under
				// its new name, keeping c.txt.
				Directory.Move(Path.Combine(service.Cloud, "papers"), Path.Combine(service.Cloud, "notes"));
				service.WaitForTree(service.Root, "notes/", "notes/c.txt");
			}
		}

		[Fact]
		public void FiltersAndFirstRunOptionsKeepPathsOutAndPausedQueuesWithoutSending()
		{
			// OneDrive's first scan sends nothing, the folder's first scan only folders; "skip" never goes up.
			using (var service = new Service("Filter='skip*' FirstRunFilter='&lt;*/'", "FirstRunFilter='*'"))
			{
				service.Write(service.Root, "dir/l.txt", "l");
				service.Write(service.Root, "skip/x.txt", "x");
				service.Write(service.Cloud, "old.txt", "o");
				service.Start();
				// The Status table's StatusCode row reads "Complete" once both first scans are
				// done.
				Assert.True(Service.WaitFor(() => service.Status() == "Complete"));
				service.WaitForTree(service.Cloud, "dir/", "old.txt");
				service.WaitForTree(service.Root, "dir/", "dir/l.txt", "skip/", "skip/x.txt");

				// Pauses the running service by rewriting its config. The 5 s sleep gives the
				// service time to see the change before the next files are written.
				service.Configure(service.Root, true);
				Thread.Sleep(5000);
				service.Write(service.Root, "dir/p.txt", "p");
				service.Write(service.Root, "skip/y.txt", "y");
				// While paused, the change to dir/p.txt is recorded in the Index table, but
				// skip/y.txt never is because of the filter.
				Assert.True(Service.WaitFor(() => service.Queued().Contains("dir/p.txt")));
				Thread.Sleep(3000);
				// Three seconds later the cloud still lacks p.txt, showing that a paused service
				// queues changes without sending them.
				service.WaitForTree(service.Cloud, "dir/", "old.txt");

				// Resuming sends the queued p.txt; the Index table then empties and the status
				// returns to Complete.
				service.Configure(service.Root, false);
				service.WaitForTree(service.Cloud, "dir/", "dir/p.txt", "old.txt");
				Assert.True(Service.WaitFor(() => service.Queued().Length == 0 && service.Status() == "Complete"));
			}
		}

		[Fact]
		public void HttpCommandsReceiveSyncAttachAndExit()
		{
			// Neither first scan sends anything, so each side keeps an item the other lacks.
			using (var service = new Service("FirstRunFilter='*'", "FirstRunFilter='*'"))
			{
				service.Write(service.Root, "mine/m.txt", "m");
				service.Write(service.Cloud, "old/o.txt", "o");
				service.Start();
				Assert.True(Service.WaitFor(() => service.Status() == "Complete"));

				// A Receive with address "?" on the SkyDrive channel lists only the top level, so
				// old/ is named without its contents or a trailing '/'.
				Assert.Equal(new[] { "old" }, service.Post("{'Command':'Receive','Channel':'SkyDrive','Address':'?'}")["Items"].ToObject<string[]>());
				// A recursive query on the FileSystem channel lists the folder (with '/') and its
				// file. The order is not fixed, so the items are sorted first.
				Assert.Equal(new[] { "mine/", "mine/m.txt" }, service.Post("{'Command':'Receive','Channel':'FileSystem','Address':'?IsRecursive=true'}")["Items"].ToObject<string[]>().OrderBy(i => i));
				// A recursive Sync sends what both first scans held back, so both sides end up
				// with both folders.
				service.Post("{'Command':'Sync','Address':'?IsRecursive=true'}");
				service.WaitForTree(service.Root, "mine/", "mine/m.txt", "old/", "old/o.txt");
				service.WaitForTree(service.Cloud, "mine/", "mine/m.txt", "old/", "old/o.txt");

				// An unknown command answers with Status "Error"; a body that is not JSON answers
				// with Status "Exception".
				Assert.Equal("Error", (string) service.Post("{'Id':'7','Command':'Nothing'}")["Status"]);
				Assert.Equal("Exception", (string) service.Post("not a command")["Status"]);
				// Attach with this install's own exe path answers with the service's process id.
				// JsonConvert.ToString quotes the path and escapes its backslashes.
				var attach = service.Post("{'Command':'Attach','Address':" + Newtonsoft.Json.JsonConvert.ToString(Path.Combine(service.App, "MelreLin.Service.exe")) + "}");
				Assert.Equal(service.Process.Id.ToString(), (string) attach["Result"]);
				// Send is used instead of Post because the answer to Exit may end in trailing
				// bytes that JObject.Parse would reject.
				service.Send("{'Command':'Exit'}");
				Assert.True(service.Process.WaitForExit(30000));

				// Another install's entry file stops this one.
				service.Start();
				// Until the restarted service listens, the request fails with WebException and the
				// poll retries; the first accepted Attach ends the process.
				Assert.True(Service.WaitFor(() =>
				{
					try
					{
						service.Send("{'Command':'Attach','Address':'/elsewhere/MelreLin.Service.exe'}");
						return true;
					}
					catch (WebException)
					{
						return false;
					}
				}));
				Assert.True(service.Process.WaitForExit(30000));
			}
		}

		[Fact]
		public void FirstSignInAndAnotherRootFolderInTheConfigRebuildTheChannels()
		{
			using (var service = new Service())
			{
				// Without an account only the folder's channel runs, and its first scan reaches no hub.
				service.Configure(service.Root, false, false);
				service.Write(service.Root, "a.txt", "a");
				service.Write(service.Root, "sub/in.txt", "i");
				service.Write(service.Cloud, "r.txt", "r");
				service.Start();
				// Once sub/in.txt has a row in the FileSystem table, the folder's first scan has
				// recorded the tree, and signing in can begin.
				Assert.True(Service.WaitFor(() => service.Table("FileSystem").Find("sub/in.txt") != null));
				// Adding the account to the running service's config starts the SkyDrive channel,
				// and both sides must then converge.
				service.Configure(service.Root, false);
				service.WaitForTree(service.Cloud, "a.txt", "r.txt", "sub/", "sub/in.txt");
				service.WaitForTree(service.Root, "a.txt", "r.txt", "sub/", "sub/in.txt");

				var other = Path.Combine(service.Folder, "other");
				Directory.CreateDirectory(other);
				// Pointing RootFolder at an empty folder rebuilds the channels, and the new root
				// gets every item from the cloud side.
				service.Configure(other, false);
				service.WaitForTree(other, "a.txt", "r.txt", "sub/", "sub/in.txt");
			}
		}

		[Fact]
		public void DownloadServiceFetchesAFileRetryingUntilItsMd5Matches()
		{
			// A unique folder holds the config, the data and the downloaded file; finally deletes
			// it.
			var folder = Path.Combine(Path.GetTempPath(), "melrelin-download-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			var config = Path.Combine(folder, "service.config");
			// A minimal host config: the data folder, a free HTTP port, one download retry, and
			// the Status and Index sources.
			File.WriteAllText(config, "<configuration><Context><DataSources DataFolder='" + folder + "' />" +
				"<HttpServer Port='" + SkyDriveStandIn.FreePort() + "' /><DownloadService DownloadRetryCount='1' />" +
				"<Communication StatusSource='Status' IndexSource='Index' /></Context></configuration>");
			var content = Encoding.UTF8.GetBytes("update package");
			var url = "http://127.0.0.1:" + SkyDriveStandIn.FreePort() + "/update.zip";
			var listener = new HttpListener();
			listener.Prefixes.Add(url.Substring(0, url.LastIndexOf('/') + 1));
			listener.Start();
			// The first answer is cut short, so the first attempt fails its MD5 check.
			var requests = 0;
			ThreadPool.QueueUserWorkItem(delegate
			{
				try
				{
					while (true)
					{
						var context = listener.GetContext();
						// The first request gets only the first 6 bytes, so its MD5 differs from
						// the expected one; every later request gets the whole content.
						var body = requests++ == 0 ? content.Take(6).ToArray() : content;
						context.Response.OutputStream.Write(body, 0, body.Length);
						context.Response.Close();
					}
				}
				catch (HttpListenerException)
				{
					// Stopped.
				}
			});
			// The host is built from the config file, and the module is attached in this process
			// instead of in a child service.
			var host = new ServiceManager(config);
			try
			{
				var module = new Module();
				host.Attach(module);
				// The attached module must also expose the communication hub service.
				Assert.IsAssignableFrom<ICommunicationHub>(module.GetService(typeof(ICommunicationHub).GUID));
				var statuses = new List<DownloadStatus>();
				var target = new FileInfo(Path.Combine(folder, "update.zip"));
				((IDownloadService) module.GetService(typeof(IDownloadService).GUID)).Download(url, target, content.Length,
					MD5.Create().ComputeHash(content), status => { lock (statuses) statuses.Add(status.Status); });
				// The callback can run on another thread, so statuses is read and written only
				// under its lock.
				Assert.True(Service.WaitFor(() => { lock (statuses) return statuses.Contains(DownloadStatus.Complete); }));

				Assert.Equal(content, File.ReadAllBytes(target.FullName));
				// Progress and Next are left out because how often they come varies; the rest must
				// be Begin, VerifyFailed, Retry, Complete.
				Assert.Equal(new[] { DownloadStatus.Begin, DownloadStatus.VerifyFailed, DownloadStatus.Retry, DownloadStatus.Complete },
					statuses.Where(s => s != DownloadStatus.Progress && s != DownloadStatus.Next).ToArray());

				// Once the last attempt has failed, the same path can be asked for again.
				var gone = "http://127.0.0.1:" + SkyDriveStandIn.FreePort() + "/gone.zip";
				lock (statuses) statuses.Clear();
				DownloadStatusCallback record = status => { lock (statuses) statuses.Add(status.Status); };
				var downloads = (IDownloadService) module.GetService(typeof(IDownloadService).GUID);
				downloads.Download(gone, target, content.Length, null, record);
				// Waits until Fail has been reported twice for the download from the dead address.
				Assert.True(Service.WaitFor(() => { lock (statuses) return statuses.Count(s => s == DownloadStatus.Fail) == 2; }));
				Thread.Sleep(1000);
				downloads.Download(gone, target, content.Length, null, record);
				// A second Begin shows that the new request for the same target was started rather
				// than refused.
				Assert.True(Service.WaitFor(() => { lock (statuses) return statuses.Count(s => s == DownloadStatus.Begin) == 2; }));
			}
			finally
			{
				// The host is disposed before the listener stops and before the folder it writes
				// into is deleted.
				host.Dispose();
				listener.Stop();
				Directory.Delete(folder, true);
			}
		}

		/// <summary>
		/// A temporary folder with the root folder, the stand-in OneDrive's files (served by
		/// SkyDriveServer.exe) and app/, a copy of bin/ whose MelreLin.Service.exe.config is the
		/// default one pointed at them.
		/// </summary>
		private class Service : IDisposable
		{
			/// <summary>
			/// Unique per instance, so tests never share a root, cloud or app folder.
			/// </summary>
			public readonly string Folder = Path.Combine(Path.GetTempPath(), "melrelin-service-" + Guid.NewGuid().ToString("N"));
			public readonly string Root;
			public readonly string Cloud;
			public readonly string App;
			public Process Process;
			private readonly string fileSystemAttributes;
			private readonly string skyDriveAttributes;
			/// <summary>
			/// The service's HTTP port, chosen once so that Configure, Start after a restart, and
			/// Send all use the same one.
			/// </summary>
			private readonly int port = SkyDriveStandIn.FreePort();
			private readonly string oneDriveUrl;
			/// <summary>
			/// Started by the constructor and killed by Dispose.
			/// </summary>
			private readonly Process oneDrive;

			/// <summary>
			/// The two strings are raw XML attribute text that Configure copies onto each channel's
			/// add element, for example "FirstRunFilter='*'".
			/// </summary>
			public Service(string fileSystemAttributes = "", string skyDriveAttributes = "")
			{
				this.fileSystemAttributes = fileSystemAttributes;
				this.skyDriveAttributes = skyDriveAttributes;
				Root = Path.Combine(Folder, "root");
				Cloud = Path.Combine(Folder, "cloud");
				App = Path.Combine(Folder, "app");
				Directory.CreateDirectory(Root);
				Directory.CreateDirectory(App);
				// Goes three folders up from the test assembly to bin. The trailing "x" is removed
				// again by GetDirectoryName once GetFullPath has resolved the "..".
				var bin = Path.GetDirectoryName(Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(ServiceTests).Assembly.Location), "..", "..", "..", "bin", "x")));
				// Only the DLLs, the exe and its config are copied, so the config can be rewritten
				// without touching bin.
				foreach (var file in Directory.GetFiles(bin, "*.dll").Concat(new[] { Path.Combine(bin, "MelreLin.Service.exe"), Path.Combine(bin, "MelreLin.Service.exe.config") }))
					File.Copy(file, Path.Combine(App, Path.GetFileName(file)));
				// The first config uses the root folder, not paused, with the account signed in.
				Configure(Root, false);

				var oneDrivePort = SkyDriveStandIn.FreePort();
				oneDriveUrl = "http://127.0.0.1:" + oneDrivePort;
				// Passes a null URL because the server needs no address variable; the cloud path
				// is quoted so spaces survive.
				oneDrive = SkyDriveStandIn.Run("SkyDriveServer.exe", string.Format("{0} {1} {2} \"{3}\"", oneDrivePort, SkyDriveStandIn.Account, SkyDriveStandIn.Password, Cloud), null);
				// Blocks until the server prints its first line, which serves as the sign that it
				// is up before any test writes into cloud.
				oneDrive.StandardOutput.ReadLine();
			}

			/// <summary>The default config with the account (none unless signedIn), root folder, pause state and each channel's extra attributes.</summary>
			public void Configure(string root, bool paused, bool signedIn = true)
			{
				// Each call loads the app's saved copy, so changes from earlier calls remain
				// unless they are set again here.
				var config = new XmlDocument();
				config.Load(Path.Combine(App, "MelreLin.Service.exe.config"));
				var context = config.DocumentElement["Context"];
				context["HttpServer"].SetAttribute("Port", port.ToString());
				context["Communication"].SetAttribute("Paused", paused.ToString());
				var skyDrive = context["SkyDrive"]["add"];
				// When not signed in, both values become empty strings.
				skyDrive.SetAttribute("Login", signedIn ? SkyDriveStandIn.Account : "");
				skyDrive.SetAttribute("Password", signedIn ? SkyDriveStandIn.Password : "");
				var fileSystem = context["FileSystem"]["add"];
				fileSystem.SetAttribute("RootFolder", root);
				// A OneDrive scan waits for its folder listings in rounds of 5 s, within one interval.
				skyDrive.SetAttribute("CheckInterval", "0.1");
				fileSystem.SetAttribute("CheckInterval", "0.02");
				foreach (var add in new[] { skyDrive, fileSystem })
				{
					var extra = new XmlDocument();
					// Wraps the extra text in an add element so XML parsing handles quoting and
					// entities such as &lt;. An empty string gives an element with no attributes.
					extra.LoadXml("<add " + (add == skyDrive ? skyDriveAttributes : fileSystemAttributes) + " />");
					foreach (XmlAttribute attribute in extra.DocumentElement.Attributes)
						add.SetAttribute(attribute.Name, attribute.Value);
				}
				config.Save(Path.Combine(App, "MelreLin.Service.exe.config"));
			}

			public void Start()
			{
				// Under Mono the exe runs through "mono" with its quoted path as the argument.
				var mono = Type.GetType("Mono.Runtime") != null;
				var exe = Path.Combine(App, "MelreLin.Service.exe");
				var info = new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\"" : "");
				info.UseShellExecute = false;
				info.RedirectStandardOutput = true;
				info.RedirectStandardError = true;
				// The service reads the OneDrive address from this variable, pointing it at the
				// local SkyDriveServer.exe.
				info.EnvironmentVariables[ServiceAddress.Variable] = oneDriveUrl;
				Process = Process.Start(info);
				// Output and error are read asynchronously with empty handlers, so the redirected
				// pipes are drained and discarded.
				Process.OutputDataReceived += delegate { };
				Process.ErrorDataReceived += delegate { };
				Process.BeginOutputReadLine();
				Process.BeginErrorReadLine();
			}

			public void Write(string folder, string path, string text)
			{
				var file = Path.Combine(folder, path);
				// Creates missing parent folders, so a nested path such as "docs/a.txt" can be
				// written in one call.
				Directory.CreateDirectory(Path.GetDirectoryName(file));
				File.WriteAllText(file, text);
			}

			/// <summary>The files and folders below folder ("a/", "a/b.txt"), leaving out the stand-in's own.</summary>
			public static string[] Tree(string folder)
			{
				// Removes the folder prefix and its separator and uses '/' everywhere:
				// folder\docs\a.txt becomes "docs/a.txt" and folder\docs becomes "docs/". Entries
				// whose relative path starts with '.' are dropped, and ordinal sorting puts
				// capitals before lowercase.
				return Directory.GetFileSystemEntries(folder, "*", SearchOption.AllDirectories)
					.Select(p => p.Substring(folder.Length + 1).Replace(Path.DirectorySeparatorChar, '/') + (Directory.Exists(p) ? "/" : ""))
					.Where(p => !p.StartsWith(".")).OrderBy(p => p, StringComparer.Ordinal).ToArray();
			}

			public void WaitForTree(string folder, params string[] tree)
			{
				// The result of WaitFor is not checked; the assertion after it reports the
				// expected and actual trees on a timeout.
				WaitFor(() => Tree(folder).SequenceEqual(tree));
				Assert.Equal(tree, Tree(folder));
			}

			public void WaitForText(string file, string text)
			{
				WaitFor(() => File.ReadAllText(file) == text);
				Assert.Equal(text, File.ReadAllText(file));
			}

			/// <summary>Whether condition held within 90 s.</summary>
			public static bool WaitFor(Func<bool> condition)
			{
				// 360 polls 250 ms apart make at least 90 s before false is returned.
				for (var i = 0; i < 360; i++)
				{
					if (condition())
						return true;
					Thread.Sleep(250);
				}
				return false;
			}

			public string Status()
			{
				// The Status row keyed "StatusCode" holds the code in column 1; null until the
				// service has written that row.
				var row = Table("Status").Find("StatusCode");
				return row == null ? null : Convert.ToString(row[1]);
			}

			public string[] Queued()
			{
				// Column 0 of each Index row is the queued path.
				return Table("Index").Select(row => Convert.ToString(row[0])).ToArray();
			}

			public Context.Interfaces.Data.IDataTable Table(string name)
			{
				// Opens a new DataService over app/Data on every call, so each poll reads the
				// tables anew.
				return new DataService(Path.Combine(App, "Data"), new SchemaService()).GetDataSource(name).GetTable(name);
			}

			public JObject Post(string command)
			{
				return JObject.Parse(Send(command));
			}

			/// <summary>The answer as text: a command that ends the host may leave it with trailing bytes.</summary>
			public string Send(string command)
			{
				// UploadString posts the command as the body. A non-success answer throws
				// WebException, which the restart poll relies on.
				using (var client = new WebClient())
					return client.UploadString("http://127.0.0.1:" + port + "/", command);
			}

			public void Dispose()
			{
				// The process may already have exited, for example after the Exit command.
				if (Process != null && !Process.HasExited)
					Process.Kill();
				oneDrive.Kill();
				oneDrive.WaitForExit();
				Directory.Delete(Folder, true);
			}
		}
	}
}
