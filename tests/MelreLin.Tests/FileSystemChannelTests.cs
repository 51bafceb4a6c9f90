/*
 * Exercises the file-system channel against a fresh temporary folder. Each test builds a channel
 * from a generated service config, then changes files on disk or sends the channel messages. It
 * then checks the slash-separated addresses that Listen reports. The constructor seeds the root
 * with a/f.txt and an empty folder b/. Dispose stops every channel made through CreateChannel
 * before deleting the folder. Next and Collect turn the blocking Listen into waits with a time
 * limit, and AssertAddresses compares what was reported as a sorted set without duplicates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Context.Host;
using Context.Interfaces.Communication;
using Context.Interfaces.Configuration;
using Context.Interfaces.Services;
using MelreLin.Communication.Channels;
using MelreLin.Communication.Channels.FileSystem;
using MelreLin.Communication.Configuration;
using Xunit;

namespace MelreLin.Tests
{
	public class FileSystemChannelTests : IDisposable
	{
		/// <summary>
		/// A new GUID names the folder, so no two test instances share files; it holds the root,
		/// the config, the log and the data folder.
		/// </summary>
		private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Root is one level below folder, so the config, log and Data folder written by
		/// CreateChannel stay outside the tree the channel watches.
		/// </summary>
		private readonly string root;
		/// <summary>
		/// Every channel made by CreateChannel is kept here so Dispose can stop it, including
		/// channels a test never disposes itself.
		/// </summary>
		private readonly List<FileSystemCommunicationChannel> channels = new List<FileSystemCommunicationChannel>();

		public FileSystemChannelTests()
		{
			root = Path.Combine(folder, "Root");
			// Starting tree for every test, which a first scan reports as a/, a/f.txt and b/.
			Write("a/f.txt", "f");
			Directory.CreateDirectory(Full("b"));
		}

		public void Dispose()
		{
			foreach (var channel in channels)
				channel.Dispose();
			// The recursive delete removes root, config, log and data together, and it runs only
			// after every channel has been disposed.
			Directory.Delete(folder, true);
		}

		[Fact]
		public void FirstScanReportsEveryFileAndFolderAsAFirstRunBatch()
		{
			// A nested file, so the first batch must also contain the folder a/c/ between it and
			// a/.
			Write("a/c/d.txt", "d");
			var channel = CreateChannel(root, "CheckInterval='1'");

			// Folders carry a trailing slash and files none, and the whole existing tree arrives
			// in a single batch.
			AssertAddresses(Next(channel, 10000), "a/", "a/c/", "a/c/d.txt", "a/f.txt", "b/");
			Assert.False(channel.HasData);
		}

		// The user's rename goes through rename(2) as a file manager's does; Mono's File.Move links
		// and unlinks, which a watcher sees as a create and a delete. A Move keeps the name, as
		// the OneDrive channel moves.
		[Theory]
		[InlineData("create file", "b/n.txt")]
		[InlineData("create folder", "c/", "c/x.txt")]
		[InlineData("change file", "a/f.txt")]
		[InlineData("rename file", "a/f.txt|Rename|a/g.txt")]
		[InlineData("move file", "a/f.txt|Move|b/f.txt")]
		[InlineData("move file under a new name", "a/f.txt|Delete", "b/g.txt")]
		[InlineData("rename folder", "a/|Rename|z/")]
		[InlineData("move folder", "a/|Move|b/a/")]
		[InlineData("delete file", "a/f.txt|Delete")]
		[InlineData("delete folder", "a/|Delete", "a/f.txt|Delete")]
		public void ChangesUnderTheRootReachTheHubAsTheirAddresses(string change, params string[] expected)
		{
			var channel = CreateChannel(root, "CheckInterval='1'");
			// The first-scan batch is drained, so only the change made below is left to report.
			Next(channel, 10000);

			switch (change)
			{
				case "create file": Write("b/n.txt", "n"); break;
				case "create folder": Write("c/x.txt", "x"); break;
				case "change file": File.AppendAllText(Full("a/f.txt"), "more"); break;
				case "rename file": Rename("a/f.txt", "a/g.txt"); break;
				case "move file": Rename("a/f.txt", "b/f.txt"); break;
				case "move file under a new name": Rename("a/f.txt", "b/g.txt"); break;
				case "rename folder": Rename("a", "z"); break;
				case "move folder": Rename("a", "b/a"); break;
				case "delete file": File.Delete(Full("a/f.txt")); break;
				case "delete folder": Directory.Delete(Full("a"), true); break;
			}

			// A change may arrive split over several batches, so Collect keeps listening until
			// every expected address has appeared; any extra address reported along the way makes
			// AssertAddresses fail.
			AssertAddresses(Collect(channel, expected), expected);
		}

		[Fact]
		public void SentFileLandsUnderTheRootWithItsContentAndModifiedTimeAndIsNotReportedBack()
		{
			var channel = CreateChannel(root, "CheckInterval='0.005'");
			Next(channel, 10000);
			var modified = new DateTime(2001, 2, 3, 4, 5, 6, DateTimeKind.Local);
			var message = new SimpleMessage();
			// The attachment supplies the file's name, its bytes and its modified time in a single
			// message.
			message.Attachments.Add(new MessageAttachment { FileName = "n.txt", Content = new MemoryStream(Encoding.UTF8.GetBytes("hello")), Modified = modified });

			// The address is the channel's Prefix plus a root-relative path whose folder b/new
			// does not exist yet, so Send has to create it.
			Assert.True(channel.Send(message, channel.Prefix + "b/new/n.txt"));

			Assert.Equal("hello", File.ReadAllText(Full("b/new/n.txt")));
			// File.GetLastWriteTime returns local time, which is why the expected value was built
			// with DateTimeKind.Local.
			Assert.Equal(modified, File.GetLastWriteTime(Full("b/new/n.txt")));
			// Null means no batch arrived within 1.5 s, so the channel's own write was not echoed
			// back as a change.
			Assert.Null(Next(channel, 1500));
		}

		[Fact]
		public void AFileThatCannotBeWrittenIsRemovedAndItsErrorReachesTheCaller()
		{
			// A FileStream opened for writing only cannot be read, so copying from it fails inside
			// WriteFile; the exception must pass out, and no partial b/w.txt may remain.
			using (var unreadable = new FileStream(Path.Combine(folder, "source"), FileMode.Create, FileAccess.Write))
				Assert.Throws<NotSupportedException>(() => new StandardFileSystem().WriteFile(Full("b/w.txt"), unreadable, null));
			Assert.False(File.Exists(Full("b/w.txt")));
		}

		[Theory]
		[InlineData("a/f.txt|Rename|a/g.txt", "a/f.txt", "a/g.txt")]
		[InlineData("a/f.txt|Move|b/c/f.txt", "a/f.txt", "b/c/f.txt")]
		[InlineData("a/|Rename|z/", "a", "z/f.txt")]
		[InlineData("a/f.txt|Delete", "a/f.txt", null)]
		[InlineData("a/|Delete", "a", null)]
		public void SentRenameMoveAndDeleteAreDoneOnDiskAndNotReportedBack(string address, string gone, string present)
		{
			var channel = CreateChannel(root, "CheckInterval='0.005'");
			Next(channel, 10000);

			// The command is parsed from the same address text the message is sent to, so the
			// message and the address always agree.
			Assert.True(channel.Send(new SimpleMessage { Command = new MessageAddress(address).Command }, channel.Prefix + address));

			// The test checks both a file and a folder at the old path, because the folder cases
			// name a, not a file.
			Assert.False(File.Exists(Full(gone)) || Directory.Exists(Full(gone)));
			// The delete cases pass null for present, since there is no new path to check.
			if (present != null)
				Assert.True(File.Exists(Full(present)));
			Assert.Null(Next(channel, 1500));
		}

		// Names starting with '.' are hidden under Mono; on Windows the Hidden attribute counts.
		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void HiddenFilesAreSyncedOnlyWhenTheSettingSaysSo(bool hiddenFiles)
		{
			// A hidden file at the root and a hidden folder holding a child with a visible name;
			// with the setting off, the child is left out along with its folder.
			Write(".h.txt", "h");
			Write(".hd/x.txt", "x");
			// bool.ToString gives True or False, and that text becomes the HiddenFiles attribute
			// value.
			var channel = CreateChannel(root, "CheckInterval='1' HiddenFiles='" + hiddenFiles + "'");
			var hidden = new[] { ".h.txt", ".hd/", ".hd/x.txt" };
			var visible = new[] { "a/", "a/f.txt", "b/" };

			AssertAddresses(Next(channel, 10000), hiddenFiles ? visible.Concat(hidden).ToArray() : visible);

			// Files created after the first scan are judged by the same hidden rule as the scan
			// was.
			Write("b/.late.txt", "l");
			Write("b/late.txt", "l");
			var expected = hiddenFiles ? new[] { "b/.late.txt", "b/late.txt" } : new[] { "b/late.txt" };
			AssertAddresses(Collect(channel, expected), expected);
		}

		[Fact]
		public void MissingRootFolderStopsTheChannelWithArgumentNullException()
		{
			// An empty RootFolder attribute alone is enough to make creating the channel throw.
			Assert.Throws<ArgumentNullException>(() => CreateChannel("", "CheckInterval='1'"));
		}

		// Changes made while the service is stopped are found by the rescan after the restart;
		// unchanged items are not reported again.
		[Fact]
		public void RescanReportsNewChangedAndDeletedItemsOnly()
		{
			// An extra file and folder, so the rescan has a file whose time alone changes and a
			// folder with a file to delete.
			Write("a/g.txt", "g");
			Write("c/x.txt", "x");
			var channel = CreateChannel(root, "CheckInterval='0.005'");
			Next(channel, 10000);
			// Confirms the channel has gone quiet after its first scan before it is stopped.
			Assert.Null(Next(channel, 1000));
			channel.Dispose();

			Write("b/n.txt", "n");
			File.AppendAllText(Full("a/f.txt"), "more");
			// Only the modified time of a/g.txt changes, not its content, so the rescan must
			// report it on the time alone.
			File.SetLastWriteTime(Full("a/g.txt"), new DateTime(2001, 2, 3));
			Directory.Delete(Full("c"), true);

			// The unchanged folders a/ and b/ are absent, while the deleted folder and its file
			// each come back as a Delete entry.
			AssertAddresses(Next(CreateChannel(root, "CheckInterval='0.005'"), 10000), "b/n.txt", "a/f.txt", "a/g.txt", "c/|Delete", "c/x.txt|Delete");
		}

		// Module filters the program's own folder by this path when it lies under the root.
		[Theory]
		[InlineData("", "")]
		[InlineData("/a/b.txt", "a/b.txt")]
		[InlineData("/a/", "a")]
		[InlineData("2/a", null)]
		public void RelativePathIsSlashSeparatedAndNullOutsideTheRoot(string suffix, string expected)
		{
			var channel = CreateChannel(root, "CheckInterval='1'");

			// Suffixes use '/' and are converted to the platform separator; "2/a" has no leading
			// separator, so it names a sibling folder Root2 and gives null, and "/a/" gives a with
			// no trailing slash.
			Assert.Equal(expected, channel.GetRelativePath(root + suffix.Replace('/', Path.DirectorySeparatorChar)));
		}

		/// <summary>
		/// The channel as Module creates it: the item scope under "FileSystem" within
		/// "Communication" of a host that reads the service config.
		/// </summary>
		private FileSystemCommunicationChannel CreateChannel(string rootFolder, string attributes)
		{
			// The config sits beside the root and is rewritten on every call; its log target and
			// Data folder point inside folder, so Dispose deletes them too.
			var config = Path.Combine(folder, "MelreLin.Service.exe.config");
			// rootFolder and attributes are spliced straight into the XML, so callers quote
			// attribute values with single quotes.
			File.WriteAllText(config, "<configuration><Context>" +
				"<nlog><targets><target fileName='" + Path.Combine(folder, "log.txt") + "' /></targets></nlog>" +
				"<DataSources DataFolder='" + Path.Combine(folder, "Data") + "' />" +
				"<FileSystem DataSource='FileSystem'><add Name='Local' RootFolder='" + rootFolder + "' " + attributes + " /></FileSystem>" +
				"</Context></configuration>");
			var host = new ServiceManager(config);
			((ConfigurationManager) host.GetService(typeof(IConfigurationManager))).AddSections(new IConfigurationSection[] { new FileSystemSection() });
			var contexts = (IContextService) host.GetService(typeof(IContextService));
			// Nesting Communication, FileSystem and Local puts the channel in the item scope of
			// the add entry named Local; the channel is built while the scopes are open, and they
			// close as it is returned.
			using (contexts.CreateScope("Communication"))
			using (contexts.CreateScope("FileSystem"))
			using (contexts.CreateScope("Local"))
			{
				var channel = new FileSystemCommunicationChannel(contexts.Current);
				channels.Add(channel);
				return channel;
			}
		}

		/// <summary>
		/// The next batch the channel reports, or null when none comes in time.
		/// </summary>
		private static string[] Next(ICommunicationChannel channel, int milliseconds)
		{
			// Listen blocks until a batch is ready, so it runs on a pool thread and is waited on
			// with a timeout.
			var listen = Task.Run(() => channel.Listen());
			if (listen.Wait(milliseconds))
				return listen.Result;
			// On timeout, StopListen ends the pending Listen so the task finishes before the call
			// returns; any result it gives is discarded.
			channel.StopListen();
			listen.Wait();
			return null;
		}

		/// <summary>
		/// What the channel reports until it has reported every expected address, 10 s at most.
		/// </summary>
		private static string[] Collect(ICommunicationChannel channel, string[] expected)
		{
			var reported = new List<string>();
			var until = DateTime.Now.AddSeconds(10);
			// The loop ends as soon as every expected address has been seen, even if more batches
			// would follow, or when ten seconds have passed.
			while (!expected.All(reported.Contains) && DateTime.Now < until)
			{
				// The wait is the time left plus one millisecond, so less than a millisecond left
				// still gives a positive timeout.
				var batch = Next(channel, (int) (until - DateTime.Now).TotalMilliseconds + 1);
				if (batch != null)
					reported.AddRange(batch);
			}
			return reported.ToArray();
		}

		private static void AssertAddresses(string[] reported, params string[] expected)
		{
			Assert.NotNull(reported);
			// Distinct lets an address repeated across batches count once, and ordinal sorting
			// makes the order irrelevant; a missing or extra address still fails.
			Assert.Equal(expected.OrderBy(a => a, StringComparer.Ordinal), reported.Distinct().OrderBy(a => a, StringComparer.Ordinal));
		}

		private string Full(string path)
		{
			return Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar));
		}

		private void Write(string path, string text)
		{
			// Parent folders are created first, so nested paths such as a/c/d.txt can be written
			// in one call.
			Directory.CreateDirectory(Path.GetDirectoryName(Full(path)));
			File.WriteAllText(Full(path), text);
		}

		/// <summary>
		/// The POSIX rename returns 0 on success and -1 on failure, and SetLastError keeps errno
		/// for the caller.
		/// </summary>
		[DllImport("libc", SetLastError = true)]
		private static extern int rename(string oldPath, string newPath);

		private void Rename(string path, string newPath)
		{
			// A rename that fails makes the test fail here, rather than later on a wrong batch of
			// addresses.
			Assert.Equal(0, rename(Full(path), Full(newPath)));
		}
	}
}
