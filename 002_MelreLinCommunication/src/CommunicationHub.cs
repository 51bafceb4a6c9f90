using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using Context.Interfaces.Communication;
using Context.Interfaces.Configuration;
using Context.Interfaces.Data;
using Context.Interfaces.Logging;
using Context.Interfaces.Services;
using MelreLin.Communication.Model;

namespace MelreLin.Communication
{
  /// <summary>
  /// Keeps each change a channel reports, and each address queued by hand, in the hub index and,
  /// on a worker thread, receives it from its source channel and sends it to the channels the
  /// source's Route names, moves and renames first. Route is a '|' separated list of channel IDs,
  /// e.g. "SkyDrive"; an empty Route sends to every other channel.
  /// </summary>
  internal class CommunicationHub : ICommunicationHub
  {
    private const string PausedSetting = "Communication.Paused";
    private const string ReceiveErrorMessage = "Can't receive '{0}' from {1}";
    private const string SendErrorMessage = "Can't send '{0}' to {1}";
    private const int IdleWaitMilliseconds = 1000;
    private const int RetryWaitMilliseconds = 10000;
    private const int StopWaitSeconds = 30;

    private readonly IContext context;
    private readonly Hashtable channelSettings;
    private readonly ILogService logger;
    private readonly IConfigurationManager config;
    private readonly ICommunicationManager communication;
    private readonly HubIndex hubIndex;
    private readonly AutoResetEvent signal;
    private readonly ManualResetEvent stopped;
    private readonly List<string> errors;
    private readonly Thread worker;
    private bool connected;
    private string idleStatus;
    /// <summary>
    /// Rows the worker passed over this round because they failed.
    /// </summary>
    private int skipCount;
    /// <summary>
    /// Rows up to this position may be in progress, so a later change for the same address only
    /// marks them; a priority row may sit anywhere, so it covers every row while one is sent.
    /// </summary>
    private int busyCount;

    public CommunicationHub(IContext context, Hashtable channelSettings, bool resetChannels)
    {
      this.context = context;
      this.channelSettings = channelSettings;
      logger = (ILogService) context.GetService(typeof (ILogService));
      config = (IConfigurationManager) context.GetService(typeof (IConfigurationManager));
      communication = (ICommunicationManager) context.GetService(typeof (ICommunicationManager));
      hubIndex = new HubIndex(context);
      signal = new AutoResetEvent(false);
      stopped = new ManualResetEvent(false);
      errors = new List<string>();

      hubIndex.ReportInitialized();
      // A new account or root folder makes the channels start over, so the old queue is void.
      if (resetChannels)
      {
        hubIndex.Clear();
      }
      // Before any change comes in, which would be queued twice otherwise.
      hubIndex.UpdatePriorityQueue();

      communication.OnMessage += Queue;
      foreach (ICommunicationChannel channel in channelSettings.Keys)
      {
        channel.Progress += ChannelProgress;
        channel.Error += ChannelError;
      }

      worker = new Thread(Run) {IsBackground = true, Name = "CommunicationHub"};
      worker.Start();
    }

    public void Queue(ICommunicationChannel channel, string address)
    {
      var settings = channelSettings[channel] as ChannelSettings;
      if (settings != null && IsFiltered(settings, !channel.HasData, address))
      {
        return;
      }

      lock (hubIndex.SyncRoot)
      {
        // A later change for the same address supersedes the queued one.
        hubIndex.DeleteAddressRows(busyCount, channel.ID, address);
        var row = hubIndex.Add(address, channel.ID);
        if (new MessageAddress(address).IsMoveOrRename)
        {
          hubIndex.AddToPriorityQueue(row);
        }
        hubIndex.UpdateStatusIfNeeded();
      }
      signal.Set();
    }

    /// <summary>
    /// In a channel's first scan the FirstRunFilter applies, and the Filter as well when
    /// CombineFirstRunFilter is set; afterwards only the Filter.
    /// </summary>
    internal static bool IsFiltered(ChannelSettings settings, bool firstRun, string address)
    {
      var path = new MessageAddress(address).ResourceAddress;
      if (firstRun)
      {
        if (IsFiltered(settings.FirstRunFilterParts, path))
        {
          return true;
        }
        if (!settings.CombineFirstRunFilter)
        {
          return false;
        }
      }
      return IsFiltered(settings.FilterParts, path);
    }

    /// <summary>
    /// Entries are paths where '*' stands for any text, case ignored, e.g. "Docs*" or "*/" (every
    /// folder). A plain entry keeps matching paths out, a '&lt;' entry lets them through, and the
    /// longest matching entry decides. A filter of '&lt;' entries only keeps out every path none of
    /// them matches, so "&lt;*/" lets only folders through.
    /// </summary>
    private static bool IsFiltered(string[] parts, string path)
    {
      if (parts == null)
      {
        return false;
      }
      var longest = -1;
      var enabled = false;
      var onlyEnabled = true;
      var hasEntries = false;
      foreach (var part in parts)
      {
        if (part.Length == 0)
        {
          continue;
        }
        var isEnabled = part[0] == '<';
        var pattern = isEnabled ? part.Substring(1) : part;
        onlyEnabled &= isEnabled;
        hasEntries = true;
        if (pattern.Length > longest &&
            Regex.IsMatch(path, "^" + Regex.Escape(pattern).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline))
        {
          longest = pattern.Length;
          enabled = isEnabled;
        }
      }
      return longest < 0 ? hasEntries && onlyEnabled : !enabled;
    }

    private void Run()
    {
      while (!stopped.WaitOne(0, false))
      {
        try
        {
          // While paused, changes keep being queued but nothing is sent.
          if (String.Compare(Convert.ToString(config[PausedSetting]), "true", true) == 0)
          {
            if (signal.WaitOne(IdleWaitMilliseconds, false))
            {
              // Nothing else flushes the index meanwhile.
              hubIndex.UpdateStatusProcessLocked();
            }
          }
          else if (!connected)
          {
            CheckConnected();
          }
          else if (hubIndex.IsEmpty())
          {
            ReportIdle();
          }
          else
          {
            ProcessNextRow();
          }
        }
        catch (Exception ex)
        {
          logger.Log(LogLevel.Error, context, "Error in CommunicationHub: {0}:{1}, StackTrace: {2}", ex.GetType().Name,
                     ex.Message, ex.StackTrace);
          stopped.WaitOne(IdleWaitMilliseconds, false);
        }
      }
    }

    private void CheckConnected()
    {
      foreach (ICommunicationChannel channel in channelSettings.Keys)
      {
        if (!channel.IsConnected)
        {
          hubIndex.ReportConnectionError(channel.Name);
          stopped.WaitOne(RetryWaitMilliseconds, false);
          return;
        }
      }
      lock (hubIndex.SyncRoot)
      {
        hubIndex.ReportConnected();
      }
      connected = true;
      idleStatus = null;
    }

    /// <summary>
    /// With an empty queue the status tells which channel still loads its first scan, else that
    /// synchronization is complete; it is written only when that changes.
    /// </summary>
    private void ReportIdle()
    {
      var loading = "";
      foreach (ICommunicationChannel channel in channelSettings.Keys)
      {
        if (!channel.HasData)
        {
          loading = channel.Name;
          break;
        }
      }
      if (loading != idleStatus)
      {
        lock (hubIndex.SyncRoot)
        {
          if (loading.Length > 0)
          {
            hubIndex.ReportLoadingConnectionData(loading);
          }
          else
          {
            hubIndex.UpdateStatusProcess();
          }
        }
        idleStatus = loading;
      }
      signal.WaitOne(IdleWaitMilliseconds, false);
    }

    private void ProcessNextRow()
    {
      IDataRow row;
      string address = null;
      string channelId = null;
      lock (hubIndex.SyncRoot)
      {
        row = hubIndex.GetNextRow(skipCount);
        if (row != null && hubIndex.IsToDelete(row))
        {
          hubIndex.Remove(row);
          return;
        }
        if (row != null)
        {
          hubIndex.GetAddressAndChannelLock(row, out address, out channelId);
          busyCount = new MessageAddress(address).IsMoveOrRename ? Int32.MaxValue : skipCount;
        }
      }
      if (row == null)
      {
        EndRound();
        return;
      }
      idleStatus = null;

      ICommunicationChannel source = null;
      foreach (ICommunicationChannel channel in channelSettings.Keys)
      {
        if (channel.ID == channelId)
        {
          source = channel;
        }
      }
      // Rows of a channel that is no longer set up are dropped.
      var done = source == null || Transfer(source, address);

      lock (hubIndex.SyncRoot)
      {
        if (done || hubIndex.IsToDelete(row))
        {
          var superseded = hubIndex.IsToDelete(row);
          hubIndex.Remove(row);
          if (done && source != null)
          {
            var messageAddress = new MessageAddress(address);
            if (messageAddress.IsMoveOrRename)
            {
              // Queued changes below the old path now live under the new one.
              hubIndex.RenameRows(messageAddress.ResourceAddress, messageAddress.NewResourceAddress);
            }
            else if (!superseded)
            {
              // What a target reported for this address meanwhile is the item just sent.
              hubIndex.DeleteAddressRowsFromAnotherChannel(source.ID, address);
            }
          }
        }
        else if (!hubIndex.RemoveFromPriorityQueue(row))
        {
          skipCount++;
        }
        busyCount = skipCount;
        hubIndex.UpdateStatusIfNeeded();
      }
    }

    /// <summary>
    /// Every queued row failed this round: reports why, checks the connections and retries later.
    /// </summary>
    private void EndRound()
    {
      lock (hubIndex.SyncRoot)
      {
        skipCount = 0;
        busyCount = 0;
        hubIndex.UpdateStatusError(errors);
      }
      errors.Clear();
      foreach (ICommunicationChannel channel in channelSettings.Keys)
      {
        if (!channel.IsConnected)
        {
          connected = false;
        }
      }
      stopped.WaitOne(RetryWaitMilliseconds, false);
    }

    private bool Transfer(ICommunicationChannel source, string address)
    {
      var settings = channelSettings[source] as ChannelSettings;
      var route = settings == null || String.IsNullOrEmpty(settings.Route) ? null : settings.Route.Split('|');
      var done = true;
      foreach (ICommunicationChannel target in channelSettings.Keys)
      {
        if (target == source || (route != null && Array.IndexOf(route, target.ID) < 0))
        {
          continue;
        }
        // Send consumes the message, so each target gets one of its own.
        var message = source.Receive(address);
        if (message == null)
        {
          errors.Add(source.LastErrorMessage ?? String.Format(ReceiveErrorMessage, address, source.Name));
          return false;
        }
        if (!target.Send(message, target.Prefix + address))
        {
          errors.Add(target.LastErrorMessage ?? String.Format(SendErrorMessage, address, target.Name));
          done = false;
        }
      }
      return done;
    }

    private void ChannelProgress(object sender, ProgressEventArgs e)
    {
      if (e.TotalBytesToSend <= 0)
      {
        return;
      }
      lock (hubIndex.SyncRoot)
      {
        hubIndex.UpdateStatusProgressIfNeeded(e);
      }
    }

    private void ChannelError(object sender, CommunicationErrorEventArgs e)
    {
      lock (hubIndex.SyncRoot)
      {
        hubIndex.UpdateStatusError(new List<string> {((ICommunicationChannel) sender).Name + ": " + e.Exception.Message});
      }
    }

    public void Dispose()
    {
      stopped.Set();
      signal.Set();
      communication.OnMessage -= Queue;
      foreach (ICommunicationChannel channel in channelSettings.Keys)
      {
        channel.Progress -= ChannelProgress;
        channel.Error -= ChannelError;
      }
      if (!worker.Join(TimeSpan.FromSeconds(StopWaitSeconds)))
      {
        logger.Log(LogLevel.Error, context, "CommunicationHub worker did not stop.");
      }
      hubIndex.UpdateStatusProcessLocked();
    }
  }
}
