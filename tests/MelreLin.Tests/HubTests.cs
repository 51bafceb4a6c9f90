/*
 * Tests the communication hub: its static filter rule, how queued changes are routed between
 * channels, and how pausing, moves and repeated changes shape what gets sent. HubHost builds a
 * host over a temporary config and data folder. It hands the hub a table that maps each
 * TestChannel to its settings, and it reads the hub's Status table back from disk. TestChannel
 * records every address sent to it, and tests poll with WaitFor until the expected sends are there
 * and the status reads Complete.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Context.Host;
using Context.Interfaces.Communication;
using Context.Interfaces.Services;
using MelreLin.Communication;
using MelreLin.Communication.Model;
using Xunit;

namespace MelreLin.Tests
{
	public class HubTests
	{
		[Theory]
		// Filter entries keep matching paths out; a '<' entry lets its paths through, the longest match deciding.
		[InlineData("Temp*", null, false, true, "Temp/a.txt", true)]
		[InlineData("Temp*", null, false, true, "Docs/a.txt", false)]
		[InlineData("Docs*|<Docs/Keep*", null, false, true, "Docs/Keep/a.txt", false)]
		[InlineData("Docs*|<Docs/Keep*|Docs/Keep/Old*", null, false, true, "Docs/Keep/Old/a.txt", true)]
		// Only '<' entries: nothing else passes, so "<*/" lets only folders through.
		[InlineData("<*/", null, false, true, "a/b.txt", true)]
		[InlineData("<*/", null, false, true, "a/", false)]
		// Moves are judged by the old path, case ignored.
		[InlineData("temp*", null, false, true, "Temp/a.txt|Rename|Temp/b.txt", true)]
		// The first-run filter acts in the first scan only, together with the Filter unless not combined.
		[InlineData(null, "*", true, true, "a.txt", true)]
		[InlineData(null, "*", false, true, "a.txt", false)]
		[InlineData("Temp*", "<*/", true, true, "Temp/", true)]
		[InlineData("Temp*", "<*/", true, false, "Temp/", false)]
		public void FiltersKeepOutTheirPaths(string filter, string firstRunFilter, bool firstRun, bool combine, string address, bool filtered)
		{
			// IsFiltered returns true when an address is kept out. With Docs*|<Docs/Keep*,
			// Docs/Keep/a.txt matches both entries, and the longer one, a '<' entry, lets it
			// through.
			var settings = new ChannelSettings { Filter = filter, FirstRunFilter = firstRunFilter, CombineFirstRunFilter = combine };
			Assert.Equal(filtered, CommunicationHub.IsFiltered(settings, firstRun, address));
		}

		[Fact]
		public void ChangesGoToTheChannelsTheRouteNamesOrElseToAllOthers()
		{
			using (var hub = new HubHost(false))
			{
				// A routes only to C. B and C name no route, so each sends to all the other
				// channels.
				var a = hub.Add("A", new ChannelSettings { Route = "C" });
				var b = hub.Add("B", new ChannelSettings());
				var c = hub.Add("C", new ChannelSettings { FirstRunFilter = "*" });
				// C begins with HasData false while its FirstRunFilter of * is set, and HasData is
				// switched on only after its change has been queued.
				c.HasData = false;
				hub.Start();

				hub.Hub.Queue(a, "r.txt");
				hub.Hub.Queue(b, "s.txt");
				// C is in its first scan, whose filter keeps everything out.
				hub.Hub.Queue(c, "t.txt");
				c.HasData = true;
				// r.txt goes only to C, and s.txt from B goes to A and C. t.txt from C reaches
				// nobody, so the counts are one for A, two for C and none for B.
				HubHost.WaitFor(() => b.SentTo().Length == 0 && a.SentTo().Length == 1 && c.SentTo().Length == 2 && hub.Status("StatusCode") == "Complete");

				Assert.Equal(new[] { "c://r.txt", "c://s.txt" }, c.SentTo());
				Assert.Equal(new[] { "a://s.txt" }, a.SentTo());
				Assert.Empty(b.SentTo());
			}
		}

		[Fact]
		public void WhilePausedChangesQueueThenMovesGoFirstAndALaterChangeSupersedesAnEarlierOne()
		{
			using (var hub = new HubHost(true))
			{
				var a = hub.Add("A", new ChannelSettings());
				var b = hub.Add("B", new ChannelSettings());
				hub.Start();

				hub.Hub.Queue(a, "a.txt");
				// x/f.txt is queued under a folder that is renamed next, and a.txt is queued
				// twice.
				hub.Hub.Queue(a, "x/f.txt");
				hub.Hub.Queue(a, "x/|Rename|y/");
				hub.Hub.Queue(a, "a.txt");
				// While Paused is true nothing may be sent, however long the queue waits.
				Thread.Sleep(2500);
				Assert.Empty(b.SentTo());

				// SetPaused only rewrites the config file, so the hub must pick up Paused false
				// through its configuration.
				hub.SetPaused(false);
				HubHost.WaitFor(() => b.SentTo().Length == 3 && hub.Status("StatusCode") == "Complete");
				// The queued change below the renamed folder follows it to the new name.
				Assert.Equal(new[] { "b://x/|Rename|y/", "b://y/f.txt", "b://a.txt" }, b.SentTo());
			}
		}

		/// <summary>A hub over test channels, with the host stand-in's services under a temporary folder.</summary>
		private class HubHost : IDisposable
		{
			private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			private readonly string configFile;
			private readonly ServiceManager host;
			/// <summary>
			/// Keys are the TestChannel objects and values their ChannelSettings; the hub receives
			/// this table as it is.
			/// </summary>
			private readonly Hashtable settings = new Hashtable();
			private IContext context;
			public CommunicationHub Hub;

			public HubHost(bool paused)
			{
				Directory.CreateDirectory(folder);
				configFile = Path.Combine(folder, "service.config");
				// The config is written before ServiceManager is built, so the host reads it from
				// the start.
				SetPaused(paused);
				host = new ServiceManager(configFile);
			}

			public void SetPaused(bool paused)
			{
				File.WriteAllText(configFile, "<configuration><Context><DataSources DataFolder='" + folder + "' />" +
					"<Communication StatusSource='Status' IndexSource='Index' Paused='" + paused + "' /></Context></configuration>");
			}

			public TestChannel Add(string id, ChannelSettings channelSettings)
			{
				var channel = new TestChannel(id);
				settings.Add(channel, channelSettings);
				return channel;
			}

			public void Start()
			{
				var contexts = (IContextService) host.GetService(typeof(IContextService));
				using (contexts.CreateScope("Communication"))
					context = new HubContext(contexts.Current, new CommunicationManager());
				Hub = new CommunicationHub(context, settings, false);
			}

			public string Status(string name)
			{
				// Each call reads the Status table through a new DataService, so it sees what is
				// stored in the folder at that moment.
				var source = new DataService(folder, new SchemaService()).GetDataSource("Status");
				var row = source.GetTable("Status").Find(name);
				// Column 1 holds the value; a missing row gives null, so an unwritten status never
				// equals Complete.
				return row == null ? null : Convert.ToString(row[1]);
			}

			public static void WaitFor(Func<bool> condition)
			{
				// Polls every 100 ms for up to 300 tries, about 30 s, then asserts once more so a
				// timeout fails on the condition's final result.
				for (var i = 0; i < 300 && !condition(); i++)
					Thread.Sleep(100);
				Assert.True(condition());
			}

			public void Dispose()
			{
				// Hub is null if Start never ran.
				if (Hub != null)
					Hub.Dispose();
				Directory.Delete(folder, true);
			}
		}

		/// <summary>
		/// Passes the name and keys through to the wrapped scope, and replaces only the
		/// ICommunicationManager service.
		/// </summary>
		private class HubContext : IContext
		{
			private readonly IContext inner;
			private readonly ICommunicationManager manager;

			public HubContext(IContext inner, ICommunicationManager manager)
			{
				this.inner = inner;
				this.manager = manager;
			}

			public string Name { get { return inner.Name; } }

			public object this[string key] { get { return inner[key]; } }

			public object GetService(Type serviceType)
			{
				return serviceType == typeof(ICommunicationManager) ? manager : inner.GetService(serviceType);
			}
		}

		/// <summary>A channel whose items always exist; it records the addresses sent to it.</summary>
		private class TestChannel : ICommunicationChannel
		{
			/// <summary>
			/// The lock on this list guards Send calls against SentTo, which the test thread reads
			/// while polling.
			/// </summary>
			private readonly List<string> sent = new List<string>();

			public TestChannel(string id)
			{
				ID = id;
				HasData = true;
			}

			public string ID { get; private set; }
			public string Name { get { return ID; } }
			public string Prefix { get { return ID.ToLower() + "://"; } }
			public bool CanListen { get { return false; } }
			public bool HasData { get; set; }
			public bool IsConnected { get { return true; } }
			public string LastErrorMessage { get { return null; } }
			public event EventHandler<ProgressEventArgs> Progress;
			public event EventHandler<CommunicationErrorEventArgs> Error;

			public string[] SentTo()
			{
				lock (sent)
					return sent.ToArray();
			}

			public string[] Listen() { return null; }
			public void StopListen() { }
			public void Reset() { }
			public void Dispose() { }

			public object Receive(string address)
			{
				return new SimpleMessage();
			}

			public bool Send(object message, string address)
			{
				lock (sent)
					sent.Add(address);
				return true;
			}
		}
	}
}
