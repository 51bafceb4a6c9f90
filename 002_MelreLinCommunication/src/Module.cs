/*
 * Module that, once attached to a service manager, starts a download service, builds file-system
 * and cloud-drive communication channels from configuration scopes, and runs a local HTTP server
 * that answers JSON commands. A request goes from HttpServer to HttpProcessRequest, is
 * deserialized into a HubCommand, is dispatched by ProcessCommand to one handler, and the
 * HubCommandResult is sent back as JSON. The communication manager and download service are
 * created lazily under syncLock, and configuration changes rebuild the channels under the same
 * lock. Attach must run first because every path reads the manager, and SetupCommunication must
 * precede SetupServer because the server's error path logs through the logger it resolves.
 */
using System.Net;
using Context.Interfaces.AutoUpdate;
using Context.Interfaces.Communication;
using Context.Interfaces.Configuration;
using Context.Interfaces.Logging;
using Context.Interfaces.Services;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using MelreLin.Communication.Channels;
using MelreLin.Communication.Configuration;
using MelreLin.Communication.Hosting;
using MelreLin.Communication.Model;
using System.IO;
using System.Diagnostics;
using System.Text;
using Newtonsoft.Json;

namespace MelreLin.Communication
{
	[Guid("0BC7923F-E057-4b7c-97F4-274F2F316E45")]
	public class Module : IModule, IServiceProvider, IConfigurationProvider
	{
		/// <summary>
		/// Type.GUID reads each interface's Guid attribute, so GetService(Guid) can match a
		/// requested id against these values.
		/// </summary>
		private static readonly Guid CommunicationManagerGuid = typeof (ICommunicationManager).GUID;
		private static readonly Guid CommunicationHubGuid = typeof (ICommunicationHub).GUID;
		private static readonly Guid DownloadServiceGuid = typeof (IDownloadService).GUID;

		/// <summary>
		/// Guards the lazy creation of the manager and download service, and the whole teardown and
		/// rebuild in ConfigurationChanged.
		/// </summary>
		private readonly object syncLock;
		/// <summary>
		/// Maps each cloud-drive item name to the user name seen at the last setup, so a rebuild
		/// can tell that the account behind an item changed.
		/// </summary>
		private readonly Dictionary<string, string> cloudUsers;
		/// <summary>
		/// Maps each file-system item name to the root folder seen at the last setup, and survives
		/// rebuilds for the same comparison.
		/// </summary>
		private readonly Dictionary<string, string> rootFolders;

		private IServiceManager manager;
		private ICommunicationManager communication;
		/// <summary>
		/// Double-checked lazy getter: returns null before Attach, otherwise prefers the manager's
		/// registered ICommunicationManager and creates a local one only when none is registered.
		/// </summary>
		private ICommunicationManager Communication
		{
			get
			{
				if (communication == null)
				{
					if (manager == null)
						return null;

					lock (syncLock)
					{
						if (communication == null)
						{
							communication = (ICommunicationManager) manager.GetService(typeof (ICommunicationManager));
							if (communication == null)
								communication = new CommunicationManager();
						}
					}
				}

				return communication;
			}
		}

		private ICommunicationHub communicationHub;
		private IDownloadService downloadService;
		private HttpServer httpServer;
		/// <summary>
		/// Set by CreateFileSystemChannel or CreateCloudDrives when an item's root folder or user
		/// changed, and read by ResetChannelsIfNeeded in the same setup pass.
		/// </summary>
		private bool resetChannels;
		private ILogService logger;
		private IConfigurationManager config;
		private IContextService contextService;
		private string proxyAddress;
		private string proxyUsername;
		private string proxyPassword;

		public Module()
		{
			syncLock = new object();
			cloudUsers = new Dictionary<string, string>();
			rootFolders = new Dictionary<string, string>();
		}

		/// <summary>
		/// Same double-checked pattern as Communication; Attach starts whatever instance this
		/// getter yields.
		/// </summary>
		private IDownloadService DownloadService
		{
			get
			{
				if (downloadService == null)
				{
					if (manager == null)
						return null;

					lock(syncLock)
					{
						if (downloadService == null)
						{
							downloadService = (IDownloadService) manager.GetService(typeof (IDownloadService));
							if (downloadService == null)
								downloadService = CreateDownloadService();
						}
					}
				}

				return downloadService;
			}
		}

		/// <summary>
		/// Also stores the IContextService in contextService as a side effect, and builds the
		/// service inside a "DownloadService" scope so contextService.Current is that scope's
		/// context.
		/// </summary>
		private IDownloadService CreateDownloadService()
		{
			contextService = (IContextService) manager.GetService(typeof (IContextService));
			IDownloadService service;
			using (contextService.CreateScope("DownloadService"))
			{
				service = new DownloadService(contextService.Current);
			}
			return service;
		}

		/// <summary>
		/// Order matters: the manager must be stored before the lazy getters run, and
		/// SetupCommunication resolves the logger that SetupServer's catch block uses.
		/// </summary>
		public void Attach(IServiceManager manager)
		{
			this.manager = manager;
			DownloadService.Start();
			SetupCommunication();
			config = (IConfigurationManager)manager.GetService(typeof(IConfigurationManager));
			config.ConfigurationChanged += ConfigurationChanged;
			SetupServer();
		}

		/// <summary>
		/// Errors here, including a port that cannot be bound, are logged and leave httpServer
		/// unstarted without failing Attach.
		/// </summary>
		private void SetupServer()
		{
			try
			{
				//http server setup
				var httpServerConfigSection = config.GetSection(HttpServerSection);
				var httpServerPortString = Convert.ToString(httpServerConfigSection[HttpServerPort]);
				var httpServerMaxThreadsString = Convert.ToString(httpServerConfigSection[HttpServerMaxThreads]);
				int httpPort;
				// Falls back to port 61100 when the setting is missing or not an integer; a
				// missing MaxThreads setting likewise becomes 2.
				if (!Int32.TryParse(httpServerPortString, out httpPort))
				{
					httpPort = 61100;
				}
				int httpServerMaxThreads;
				if (!Int32.TryParse(httpServerMaxThreadsString, out httpServerMaxThreads))
				{
					httpServerMaxThreads = 2;
				}

				httpServer = new HttpServer(httpServerMaxThreads);
				httpServer.ProcessRequest += HttpProcessRequest;
				httpServer.Start(httpPort);
			}
			catch (Exception ex)
			{
				logger.Log(LogLevel.Error, "Error in SetupServer: {0}:{1}, StackTrace: {2}", ex.GetType().Name, ex.Message,
				          ex.StackTrace);
			}
		}

		/// <summary>
		/// Handler for each HTTP request: any request body is treated as a JSON command, and the
		/// response is always a JSON result, even when the command fails.
		/// </summary>
		private void HttpProcessRequest(HttpListenerContext ctx)
		{
			try
			{
				string body = "";
				using (Stream stream = ctx.Request.InputStream)
				{
					using (var reader = new StreamReader(stream))
					{
						body = reader.ReadToEnd();
					}
				}
				HubCommandResult result;
				// Malformed JSON or an exception from a handler becomes a result with Status
				// "Exception" and the exception message, so the caller still gets a reply.
				try
				{
					var cmd = JsonConvert.DeserializeObject<HubCommand>(body);
					result = ProcessCommand(cmd);
				}
				catch (Exception ex)
				{
					logger.Log(LogLevel.Error, "Error in HttpProcessRequest: {0}:{1}, StackTrace: {2}", ex.GetType().Name, ex.Message,
					           ex.StackTrace);
					result = new HubCommandResult();
					result.Status = "Exception";
					result.Message = ex.Message;
				}
				var serializedResult = JsonConvert.SerializeObject(result);
				byte[] bResult = Encoding.UTF8.GetBytes(serializedResult);
				// The length is set before writing because it cannot be changed once the body has
				// started to go out.
				ctx.Response.ContentLength64 = bResult.Length;
				ctx.Response.OutputStream.Write(bResult, 0, bResult.Length);
				ctx.Response.OutputStream.Close();
			}
			catch (Exception ex)
			{
				logger.Log(LogLevel.Error, "Error in HttpProcessRequest: {0}:{1}, StackTrace: {2}", ex.GetType().Name, ex.Message,
				          ex.StackTrace);
			}
		}

		/// <summary>
		/// A body that deserializes to null yields Status "Error"; otherwise the command's Id is
		/// echoed and the command name picks a handler, matched case-sensitively.
		/// </summary>
		private HubCommandResult ProcessCommand(HubCommand cmd)
		{
			//execute command
			HubCommandResult result = new HubCommandResult();
			result.ReceivedDate = DateTime.Now;
			if (cmd == null)
			{
				result.Status = "Error";
				result.Message = "Can't get command from request body";
				return result;
			}
			result.CommandId = cmd.Id;
			// The channel is looked up for every command, but only Receive uses it.
			var channel = this.Communication.GetChannel(cmd.Channel);
			switch (cmd.Command)
			{
				case "Receive":
					HandleReceiveCommand(cmd, channel, result);
					break;

				case "Sync":
					HandleSyncCommand(cmd, result);
					break;

				case "Exit":
					HandleExitCommand(result);
					break;

				case "Attach":
					HandleAttachCommand(cmd, result);
					break;

				default:
					result.Status = "Error";
					result.Message = String.Format("Unknown command '{0}'.", cmd.Command);
					break;
			}
	
			return result;
		}

		private void HandleReceiveCommand(HubCommand cmd, ICommunicationChannel channel, HubCommandResult result)
		{
			if (channel == null)
			{
				result.Status = "Error";
				result.Message = String.Format("Channel '{0}' does not exists.", cmd.Channel);
				return;
			}

			// Items is null when Receive returns anything other than a string array.
			result.Items = channel.Receive(cmd.Address) as string[];
		}

		/// <summary>
		/// Leaves the result empty; with no IStartupObject from the service or the manager itself,
		/// the command does nothing.
		/// </summary>
		private void HandleExitCommand(HubCommandResult result)
		{
			var start = (IStartupObject) manager.GetService(typeof (IStartupObject));
			if (start == null)
				start = manager as IStartupObject;

			if (start != null)
			{
				// Runs on a background thread so the reply is written while QueryClose runs; the
				// process exits with code 0 only if QueryClose returns true.
				ThreadStart ts = () =>
				{
					if (start.QueryClose())
					{
						start.Dispose();
						Environment.Exit(0);
					}
				};

				(new Thread(ts) {IsBackground = true}).Start();

			}
			
		}

		/// <summary>
		/// Replies with the current process id only when communication is active and the address
		/// names the entry file, compared case-insensitively; otherwise the process detaches and
		/// exits.
		/// </summary>
		private void HandleAttachCommand(HubCommand cmd, HubCommandResult result)
		{
            if (this.Communication == null || !this.Communication.Active)
		    {
                DetachAndStop();
                return;
		    }

			if (String.Compare(FileUtils.EntryFile, cmd.Address, true) != 0)
			{
				DetachAndStop();
				return;
			}

		    result.Result = Process.GetCurrentProcess().Id.ToString();
		}

		/// <summary>
		/// Background thread: Detach releases channels and the server, then a one-second pause
		/// precedes Environment.Exit(0).
		/// </summary>
		private void DetachAndStop()
		{
			(new Thread(() => {
								  Detach();
									Thread.Sleep(1000);
									Environment.Exit(0);
			                                           	}) {IsBackground = true}).Start();
		}

		/// <summary>
		/// Compares what each channel reports for the address and queues items not common to all.
		/// Example with channels A {x,y} and B {y,z}: y is found in the table and removed, z is
		/// queued on B, and x remains and is queued on A. If any channel returns a non-array, the
		/// method returns before queuing the leftovers; a duplicate name in the first list makes
		/// Hashtable.Add throw.
		/// </summary>
		private void HandleSyncCommand(HubCommand cmd, HubCommandResult result)
		{
			var items = new Hashtable();
			bool firstChunk = true;
			foreach(var channel in this.Communication.ListCommunicationChannels())
			{
				var message = channel.Receive(cmd.Address) as string[];
				if (message == null)
					return;

				if (firstChunk)
				{
					foreach(var item in message)
					{
						items.Add(item, channel);
					}
					firstChunk = false;
				}
				else
				{
					foreach (var item in message)
					{
						if (items.ContainsKey(item))
						{
							items.Remove(item);
						}
						else
						{
							communicationHub.Queue(channel, item);
						}
					}

				}
			}

			// Items left here came only from the first channel and were not seen again, so they
			// are queued on that first channel.
			foreach(DictionaryEntry item in items)
			{
				var relativePath = Convert.ToString(item.Key);
				var channel = (ICommunicationChannel) item.Value;
				communicationHub.Queue(channel, relativePath);
			}
		}

		/// <summary>
		/// Installs a process-wide default proxy; with an empty address a WebProxy without an
		/// address is installed, and credentials are added only when a user name is set.
		/// </summary>
		private void SetupNetworkSettings()
		{
			try
			{

				var proxy = new WebProxy();
				if (!String.IsNullOrEmpty(proxyAddress))
				{
					try
					{
						proxy.Address = new Uri(proxyAddress);
						if (!String.IsNullOrEmpty(proxyUsername))
						{
							proxy.Credentials = new NetworkCredential(proxyUsername, proxyPassword);
						}
					}
					catch(Exception ex)
					{
						logger.Log(LogLevel.Error, "Wrong URI for proxy address settings: {0}, Exception: {1}:{2}, StackTrace: {3}",
						           proxyAddress, ex.GetType().Name, ex.Message, ex.StackTrace);
					}
				}
				WebRequest.DefaultWebProxy = proxy;
			}
			catch (Exception ex)
			{
				logger.Log(LogLevel.Error, "Error in SetupNetworkSettings: {0}:{1}, StackTrace: {2}", ex.GetType().Name, ex.Message,
				          ex.StackTrace);
			}
		}

		private void SetupInetSettings()
		{
		}

		/// <summary>
		/// Holds syncLock for the whole rebuild so lazy creation on other threads waits; the lock
		/// is reentrant, so the Communication getter inside teardown does not block this thread.
		/// </summary>
		private void ConfigurationChanged()
		{
			lock(syncLock)
			{
				DestroyCommunication();
				Thread.Sleep(1000);
				SetupCommunication();
				//network settings are changed. give sometime to apply it before communication will be reinitialized
				Thread.Sleep(1000);
			}
		}

		/// <summary>
		/// Resolves the logger, configuration and context services, throwing ArgumentNullException
		/// if any is missing, then loads proxy settings before building channels.
		/// </summary>
		private void SetupCommunication()
		{
			logger = (ILogService) manager.GetService(typeof (ILogService));
			if (logger == null)
				throw new ArgumentNullException("logger");

			config = (IConfigurationManager)manager.GetService(typeof(IConfigurationManager));
			if (config == null)
				throw new ArgumentNullException("config");

			contextService = (IContextService) manager.GetService(typeof (IContextService));
			if (contextService == null)
				throw new ArgumentNullException("contextService");

			proxyAddress = Convert.ToString(config[ProxyAddressSettings]);
			proxyUsername = Convert.ToString(config[ProxyUsernameSettings]);
			// The stored password text is passed through CryptographyHelpers.Decode before use.
			proxyPassword = CryptographyHelpers.Decode(Convert.ToString(config[ProxyPasswordSettings]));

			SetupInetSettings();
			SetupNetworkSettings();
			SetupCommunicationChannels();
		}

		/// <summary>
		/// File-system channels are built before cloud drives; a failure in either is logged and
		/// skips the hub creation, but communication is still marked active.
		/// </summary>
		private void SetupCommunicationChannels()
		{
			try
			{
				using (contextService.CreateScope("Communication"))
				{
					var channelSettings = new Hashtable();

					// Cleared at the start of each pass so only changes found during this setup
					// trigger a reset.
					resetChannels = false;
					var res = true;
					try
					{
						CreateFileSystemChannel(channelSettings);
					}
					catch (Exception ex)
					{
						logger.Log(LogLevel.Error, "Error in CreateFileSystemChannel: {0}:{1}", ex.GetType().Name, ex.Message);
						res = false;
					}

					try
					{
						CreateCloudDrives(channelSettings);
					}
					catch (Exception ex)
					{
						logger.Log(LogLevel.Error, "Error in CreateCloudDrives: {0}:{1}", ex.GetType().Name, ex.Message);
						res = false;
					}

					if (res)
					{
						ResetChannelsIfNeeded();

						// Receives the settings collected for every registered channel and the
						// reset flag from this pass.
						communicationHub = new CommunicationHub(contextService.Current, channelSettings, resetChannels);
					}
                    this.Communication.Active = true;

				}
			}
			catch (Exception ex)
			{
				logger.Log(LogLevel.Error, "Error in SetupCommunicationChannels: {0}:{1}, StackTrace: {2}", ex.GetType().Name,
				          ex.Message, ex.StackTrace);

			}
		}

		/// <summary>
		/// Resets every registered channel, not just the one whose folder or user changed.
		/// </summary>
		private void ResetChannelsIfNeeded()
		{
			if (!resetChannels)
				return;

			foreach (var channel in this.Communication.ListCommunicationChannels())
			{
				channel.Reset();
			}
		}

		/// <summary>
		/// Marks communication inactive, unregisters and disposes every channel, then disposes the
		/// hub and nulls it so GetService returns null until setup runs again.
		/// </summary>
		private void DestroyCommunication()
		{
            this.Communication.Active = false;
			foreach (var channel in this.Communication.ListCommunicationChannels())
			{
				this.Communication.UnregisterChannel(channel);
				channel.Dispose();
			}

			if (communicationHub != null)
			{
				communicationHub.Dispose();
				communicationHub = null;
			}
		}

		/// <summary>
		/// Each entry of the "Items" list gets its own nested scope, and its channel is built from
		/// that scope's context; a missing list means no cloud channels.
		/// </summary>
		private void CreateCloudDrives(Hashtable channelSettings)
		{
			using (contextService.CreateScope("SkyDrive"))
			{
				var items = contextService.Current["Items"] as List<string>;
				if (items == null)
					return;

				foreach (var item in items)
				{
					using (contextService.CreateScope(item))
					{
						SkyDriveCommunicationChannel channel;
						try
						{
							channel = new SkyDriveCommunicationChannel(contextService.Current);
						}
						catch (ArgumentNullException)
						{
							cloudUsers[item] = "";
							throw;
						}
						var clearChannel = false;
						// An item seen for the first time has no entry and triggers no reset; a
						// user changing, for example from u1 to u2, sets the reset flag and clears
						// this channel.
						if (cloudUsers.ContainsKey(item) && cloudUsers[item] != channel.UserName)
						{
							resetChannels = true;
							clearChannel = true;
						}

						cloudUsers[item] = channel.UserName;

						this.Communication.RegisterChannel(channel);
						channelSettings.Add(channel, CreateChannelSettings(contextService.Current));

						// Clearing runs only after the channel is registered and its settings
						// recorded.
						if (clearChannel)
							channel.Clear();
					}
				}
			}
		}

		/// <summary>
		/// Mirrors CreateCloudDrives, but keys change detection on the channel's root folder and
		/// adds a filter entry for the application's folder.
		/// </summary>
		private void CreateFileSystemChannel(Hashtable channelSettings)
		{
			using (contextService.CreateScope("FileSystem"))
			{
				var items = contextService.Current["Items"] as List<string>;
				if (items == null)
					return;

				foreach (var item in items)
				{
					using (contextService.CreateScope(item))
					{
						FileSystemCommunicationChannel channel;
						try
						{
							channel = new FileSystemCommunicationChannel(contextService.Current);
						}
						catch (ArgumentNullException)
						{
							rootFolders[item] = "";
							throw;
						}
						var clearChannel = false;
						if (rootFolders.ContainsKey(item) && rootFolders[item] != channel.RootFolder)
						{
							resetChannels = true;
							clearChannel = true;
						}

						rootFolders[item] = channel.RootFolder;

						this.Communication.RegisterChannel(channel);
						var chSettings = CreateChannelSettings(contextService.Current);
						//attach filter
						var binFolderRelativeToRoot = channel.GetRelativePath(FileUtils.EntryDirectory);
						if (!String.IsNullOrEmpty(binFolderRelativeToRoot))
						{
							if (chSettings.Filter != "<*/")
								chSettings.Filter += "|" + binFolderRelativeToRoot + "/*";
						}
						channelSettings.Add(channel, chSettings);
						if (clearChannel)
							channel.Clear();
					}
				}
			}
		}

		/// <summary>
		/// Route and both filters are copied as strings; CombineFirstRunFilter defaults to true
		/// when unset, and Convert.ToBoolean throws FormatException on text other than true or
		/// false.
		/// </summary>
		private ChannelSettings CreateChannelSettings(IContext context)
		{
			var cs = new ChannelSettings();
			cs.Route = Convert.ToString(context["Route"]);
			cs.FirstRunFilter = Convert.ToString(context["FirstRunFilter"]);
			cs.Filter = Convert.ToString(context["Filter"]);
			var val = Convert.ToString(context["CombineFirstRunFilter"]);
			if (String.IsNullOrEmpty(val))
				cs.CombineFirstRunFilter = true;
			else
				cs.CombineFirstRunFilter = Convert.ToBoolean(val);

			return cs;
		}

		/// <summary>
		/// Unsubscribes first so a configuration change cannot rebuild channels during teardown;
		/// the download service is stopped only if it was ever created.
		/// </summary>
		public void Detach()
		{
			if (config != null)
				config.ConfigurationChanged -= ConfigurationChanged;
			DestroyCommunication();

			if (httpServer != null)
			{
				httpServer.Stop();
			}

			if (downloadService != null)
			{
				downloadService.Stop();
			}
		}

		/// <summary>
		/// Same lookup as the Type overload, keyed by interface GUID; unlike the Communication
		/// getter, it creates a local manager without asking the service manager first.
		/// </summary>
		public object GetService(Guid serviceId)
		{
			if (serviceId == CommunicationManagerGuid)
			{
				if (communication != null)
					return communication;

				lock (syncLock)
				{
					if (communication == null)
						communication = new CommunicationManager();
					return communication;
				}
			}
			if (serviceId == DownloadServiceGuid)
			{
				if (downloadService != null)
					return downloadService;

				lock (syncLock)
				{
					if (downloadService == null)
						downloadService = CreateDownloadService();
					return downloadService;
				}
			}
			if (serviceId == CommunicationHubGuid)
				return communicationHub;

			return null;
		}

		/// <summary>
		/// Returns the shared instances so callers by Type and by GUID get the same objects; any
		/// other type yields null.
		/// </summary>
		public object GetService(Type serviceType)
		{
			if (serviceType == typeof (ICommunicationManager))
			{
				if (communication != null)
					return communication;

				lock (syncLock)
				{
					if (communication == null)
						communication = new CommunicationManager();
					return communication;
				}
			}
			if (serviceType == typeof(IDownloadService))
			{
				if (downloadService != null)
					return downloadService;

				lock (syncLock)
				{
					if (downloadService == null)
						downloadService = CreateDownloadService();
					return downloadService;
				}
			}
			if (serviceType == typeof(ICommunicationHub))
				return communicationHub;

			return null;
		}

		/// <summary>
		/// Keys read directly from the configuration manager during SetupCommunication.
		/// </summary>
		private const string ProxyAddressSettings = "NetworkSettings.ProxyAddress";
		private const string ProxyUsernameSettings = "NetworkSettings.ProxyUsername";
		private const string ProxyPasswordSettings = "NetworkSettings.ProxyPassword";

		/// <summary>
		/// Section and keys read by SetupServer for the listening port and thread count.
		/// </summary>
		private const string HttpServerSection = "HttpServer";
		private const string HttpServerPort = "Port";
		private const string HttpServerMaxThreads = "MaxThreads";

		private readonly WMIHelpers wmi = new WMIHelpers();

		/// <summary>
		/// New section instances on each call, one for cloud drives and one for file-system
		/// channels.
		/// </summary>
		public IConfigurationSection[] GetConfigurationSections()
		{
			return new IConfigurationSection[]
			       	{
			       		new SkyDriveSection(),
			       		new FileSystemSection(),
			       	};
		}

		public IConfigurationPage[] GetConfigurationPages()
		{
			return new IConfigurationPage[] {};
		}
	}
}
