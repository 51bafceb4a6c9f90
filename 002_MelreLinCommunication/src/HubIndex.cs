/*
 * Keeps a persistent index of pending changes, each row holding an address and a channel id, and
 * publishes a status table describing synchronization progress. The constructor resolves services
 * from the context, registers embedded schemas for the two data sources named by context values,
 * and opens the Index and Status tables. Status methods rebuild the status table wholesale and
 * flush both sources; the "IfNeeded" variants throttle those writes by elapsed time and queue
 * growth. In memory, a priority list and a to-delete list sit beside the index table, and
 * GetNextRow serves priority rows before table rows. Some methods take the SyncRoot lock
 * themselves; the rest do not lock.
 */
using System;
using System.Collections.Generic;
using Context.Interfaces.Communication;
using Context.Interfaces.Configuration;
using Context.Interfaces.Data;
using Context.Interfaces.Logging;
using Context.Interfaces.Schema;
using Context.Interfaces.Services;
using Environment = System.Environment;
namespace MelreLin.Communication
{
  internal class HubIndex
  {
    #region Members
    /// <summary>
    /// Context keys whose values name the data sources; each schema is registered under the pattern
    /// "&lt;source&gt;.*".
    /// </summary>
    private const string StatusDataSource = "StatusSource";
    private const string StatusTableName = "Status";
    private const string StatusSchemaResourceName = "MelreLin.Communication.Resources.HubStatus.xsd";
    private const string IndexDataSource = "IndexSource";
    private const string IndexTableName = "Index";
    private const string IndexSchemaResourceName = "MelreLin.Communication.Resources.HubIndex.xsd";

    private const string ProductSection = "Product";
    private const string StateInfoString = "State";

    private const string ProgressStatusMessage = "{0} change(s) in queue";
    private const string CompleteMessage = "Synchronization complete";
    private const string ErrorMessage = "{0} error(s) occured";
    private const string InitializedMessage = "Initialized";
    private const string ConnectedMessage = "Connected";
    private const string ConnectionOkMessage = "Connected to {0}";
    private const string ConnectionErrorMessage = "Can't connect to {0}";
    private const string LoadingConnectionDataMessage = "Loading metadata from {0}";
    private const string ProgressMessage = "Synchronization in progress";
    private const string OperationProgressMessage = "{0} '{1}' ({2}%)";


    private const string KeyMessage = "Message";
    private const string KeyStatusCode = "StatusCode";
    private const string KeyErrorItem = "ErrorItem";
    /// <summary>
    /// Column positions: index rows hold the address in column 0 and the channel in column 1, and
    /// status rows hold the name in column 0 and the value in column 1.
    /// </summary>
    private const int AddressFieldIndex = 0;
    private const int ChannelFieldIndex = 1;
    private const int NameFieldIndex = 0;
    private const int ValueFieldIndex = 1;
    /// <summary>
    /// Throttle for UpdateStatusIfNeeded, in DateTime ticks of 100 ns.
    /// </summary>
    private const int UpdateStatusIntervalTicks = 3300000; // 330 ms
    /// <summary>
    /// Throttle for UpdateStatusProgressIfNeeded, in the same tick units.
    /// </summary>
    private const int FileProgressIntervalTicks = 6500000; // 650 ms

    private readonly IContext context;
    private readonly ILogService logger;
    private readonly IDataSource statusDataSource;
    private readonly IDataSource indexDataSource;
    private readonly IDataTable hubStatus;
    private readonly IDataTable hubIndex;
    
    private readonly IPropertyProvider productSection;
    /// <summary>
    /// In-memory rows that GetNextRow serves ahead of table order; this list is not stored in the
    /// index table.
    /// </summary>
    private readonly List<IDataRow> priorityQueue;
    /// <summary>
    /// Rows marked for deletion by DeleteAddressRows; Remove drops a row from the table and from
    /// both lists.
    /// </summary>
    private readonly List<IDataRow> toDelete;
    private readonly object lockData;
    /// <summary>
    /// UTC ticks of the last throttled status write; both throttles share it, so a write by either
    /// one postpones the other.
    /// </summary>
    private long lastUpdated;
    private int lastCount;
    #endregion

    #region Status methods
    /// <summary>
    /// Creates the status row keyed by its own name, then sets the name and value columns.
    /// </summary>
    private void AddStatusRow(string name, string value)
    {
      var row = hubStatus.Create(name);
      row[NameFieldIndex] = name;
      row[ValueFieldIndex] = value;
      hubStatus.Update(row);
    }

    /// <summary>
    /// Clears the status table, writes the message, the code and numbered ErrorItem0, ErrorItem1…
    /// rows, mirrors the code into the product section's State, then flushes both sources, so index
    /// edits are saved too. Exceptions other than thread aborts are logged and swallowed, so a
    /// failed status write never interrupts the caller.
    /// </summary>
    private void UpdateStatus(string message, string statusCode, List<string> errorItems)
    {
      try
      {
        hubStatus.Clear();
        AddStatusRow(KeyMessage, message);
        AddStatusRow(KeyStatusCode, statusCode);
        if (errorItems != null)
        {
          var itemNum = 0;
          foreach (var errorItem in errorItems)
          {
            AddStatusRow(KeyErrorItem + itemNum, errorItem);
            itemNum++;
          }
        }
        if (productSection != null)
        {
          productSection[StateInfoString] = statusCode;
        }
        statusDataSource.Flush();
        indexDataSource.Flush();
      }
      catch (System.Threading.ThreadAbortException)
      {
        throw;
      }
      catch (Exception exception)
      {
        logger.Log(LogLevel.Error, context, "Error in UpdateStatus: {0}:{1}, StackTrace: {2}", 
                   exception.GetType().Name, exception.Message, exception.StackTrace);
      }
    }
    
    private void UpdateStatusTotals(string statusProgress, string statusComplete, string statusCode)
    {
      // With an empty index the completion text is shown; otherwise the count is appended, e.g. 5
      // rows gives the progress text, a newline and "5 change(s) in queue".
      statusProgress = hubIndex.Count == 0
             ? statusComplete
             : statusProgress + Environment.NewLine + String.Format(ProgressStatusMessage, hubIndex.Count);
      UpdateStatus(statusProgress, statusCode, null);
    }

    private void UpdateStatusTotals(string statusProgress, string statusComplete, string statusCode, string progressMessage)
    {
      // Same as the overload above, with the operation progress line added as a third line.
      statusProgress = hubIndex.Count == 0
             ? statusComplete
             : statusProgress + Environment.NewLine + String.Format(ProgressStatusMessage, hubIndex.Count) +
               Environment.NewLine + progressMessage;
      UpdateStatus(statusProgress, statusCode, null);
    }

    internal void UpdateStatusError(List<string> errors)
    {
      var message = String.Format(ErrorMessage, errors.Count);
      // An empty list writes nothing and leaves the previous status in place.
      if (errors.Count > 0)
      {
        UpdateStatus(message, "Error", errors);
      }
    }

    internal void UpdateStatusProcess()
    {
      // Does not lock; the status code is "Complete" for an empty index and "Progress" otherwise.
      UpdateStatusTotals(ProgressMessage, CompleteMessage, hubIndex.Count == 0 ? "Complete" : "Progress");
    }

    internal void UpdateStatusProcessLocked()
    {
      lock (SyncRoot)
      {
        UpdateStatusProcess();
      }
    }

    internal void UpdateStatusIfNeeded()
    {
      var utcNow = DateTime.UtcNow.Ticks;
      // Refreshes when the count jumps from 1 to more than 2, grows by more than 10 since the last
      // write, or the interval has passed; e.g. lastCount 4 and count 15 gives a growth of 11, so
      // it refreshes.
      if ((lastCount == 1 && hubIndex.Count > 2) || hubIndex.Count - lastCount > 10 ||
          lastUpdated + UpdateStatusIntervalTicks < utcNow)
      {
        UpdateStatusProcess();
        lastUpdated = utcNow;
        lastCount = hubIndex.Count;
      }
    }

    internal void UpdateStatusProgressIfNeeded(ProgressEventArgs e)
    {
      var utcNow = DateTime.UtcNow.Ticks;
      if (lastUpdated + FileProgressIntervalTicks < utcNow)
      {
        // Integer percentage, e.g. 512 of 2048 bytes gives 25; an empty file counts as done.
        var percent = e.TotalBytesToSend == 0 ? 100 : (int)(e.BytesSent * 100 / e.TotalBytesToSend);
        var progressMessage = String.Format(OperationProgressMessage, e.Operation, e.Name, percent);
        // With two or fewer rows the queue count is left out and only the file progress is shown;
        // above that the totals line is added.
        if (hubIndex.Count <= 2)
        {
          UpdateStatus(ProgressMessage + Environment.NewLine + progressMessage, "Progress", null);
        }
        else
        {
          UpdateStatusTotals(ProgressMessage, ProgressMessage, "Progress", progressMessage);
        }
        lastUpdated = utcNow;
      }
    }

    internal void ReportInitialized()
    {
      UpdateStatus(InitializedMessage, "Init", null);
    }

    internal void ReportConnected()
    {
      // "Connected" serves as the message, the completion text and the status code.
      UpdateStatusTotals(ConnectedMessage, ConnectedMessage, ConnectedMessage);
    }

    internal void ReportConnected(string channelName)
    {
      var msg = String.Format(ConnectionOkMessage, channelName);
      UpdateStatusTotals(msg, msg, ConnectedMessage);
    }

    internal void ReportLoadingConnectionData(string channelName)
    {
      var msg = String.Format(LoadingConnectionDataMessage, channelName);
      UpdateStatus(msg, "Progress", null);
    }

    internal void ReportConnectionError(string channelName)
    {
      lock (SyncRoot)
      {
        var msg = String.Format(ConnectionErrorMessage, channelName);
        UpdateStatusTotals(msg, msg, "NotConnected");
      }
    }
    #endregion

    #region Properties
    /// <summary>
    /// GetManifestResourceStream returns null for an unknown resource name, and StreamReader throws
    /// on a null stream, so both schema resources must be embedded. Schemas are registered before
    /// the data sources and tables are requested.
    /// </summary>
    public HubIndex(IContext context)
    {
      this.context = context;
      priorityQueue = new List<IDataRow>();
      toDelete = new List<IDataRow>();
      lockData = new object();

      logger = (ILogService) context.GetService(typeof (ILogService));

      var schemaService = (ISchemaService) context.GetService(typeof (ISchemaService));
      var dataService = (IDataService) context.GetService(typeof (IDataService));
      var configService = (IConfigurationManager) context.GetService(typeof (IConfigurationManager));
      productSection = configService.GetSection(ProductSection);

      var statusSource = Convert.ToString(context[StatusDataSource]);
      var indexSource = Convert.ToString(context[IndexDataSource]);

      using (var stream = GetType().Assembly.GetManifestResourceStream(StatusSchemaResourceName))
      {
        var reader = new System.IO.StreamReader(stream);
        schemaService.RegisterSchema(statusSource + ".*", reader.ReadToEnd());
      }

      using (var stream = GetType().Assembly.GetManifestResourceStream(IndexSchemaResourceName))
      {
        var reader = new System.IO.StreamReader(stream);
        schemaService.RegisterSchema(indexSource + ".*", reader.ReadToEnd());
      }

      statusDataSource = dataService.GetDataSource(statusSource);
      hubStatus = statusDataSource.GetTable(StatusTableName);
      indexDataSource = dataService.GetDataSource(indexSource);
      hubIndex = indexDataSource.GetTable(IndexTableName);
    }

    /// <summary>
    /// Lock object shared with callers; methods such as Add, Remove, GetNextRow and the delete
    /// helpers do not lock, so callers synchronize through this object.
    /// </summary>
    public object SyncRoot
    {
      get { return lockData; }
    }

    /// <summary>
    /// Stored as UTC ticks; setting it moves the reference point for both status throttles.
    /// </summary>
    public DateTime LastUpdated
    {
      get { return new DateTime(lastUpdated); }
      set { lastUpdated = value.Ticks; }
    }
    #endregion
    
    #region Methods
    internal bool IsEmpty()
    {
      bool isEmpty;
      lock (SyncRoot)
      {
        isEmpty = hubIndex.Count == 0;
      }
      return isEmpty;
    }

    internal string GetAddress(IDataRow row)
    {
      return Convert.ToString(row[AddressFieldIndex]);
    }

    internal string GetChannel(IDataRow row)
    {
      return Convert.ToString(row[ChannelFieldIndex]);
    }

    /// <summary>
    /// Reads both columns under one lock so the address and the channel come from the same state of
    /// the row.
    /// </summary>
    internal void GetAddressAndChannelLock(IDataRow row, out string address, out string channelId)
    {
      lock (SyncRoot)
      {
        address = GetAddress(row);
        channelId = GetChannel(row);
      }
    }

    /// <summary>
    /// Empties only the table; the priority and to-delete lists keep their rows.
    /// </summary>
    internal void Clear()
    {
      hubIndex.Clear();
    }

    internal IDataRow Add(string addressStr, string channelId)
    {
      // Each row is keyed by a new GUID, so adding the same address and channel twice gives two
      // rows.
      var indexRow = hubIndex.Create(Guid.NewGuid());
      indexRow[AddressFieldIndex] = addressStr;
      indexRow[ChannelFieldIndex] = channelId;
      hubIndex.Update(indexRow);
      return indexRow;
    }

    internal void Remove(IDataRow row)
    {
      hubIndex.Delete(row);
      priorityQueue.Remove(row);
      toDelete.Remove(row);
    }

    /// <summary>
    /// Appends every index row whose address is a move or rename; it does not check whether the row
    /// is already in the list.
    /// </summary>
    internal void UpdatePriorityQueue()
    {
      lock (lockData)
      {
        foreach (var row in hubIndex)
        {
          var address = GetAddress(row);
          var msgAddress = new MessageAddress(address);
          if (msgAddress.IsMoveOrRename)
          {
            priorityQueue.Add(row);
          }
        }
      }
    }

    /// <summary>
    /// Returns whether the row was present and removed.
    /// </summary>
    internal bool RemoveFromPriorityQueue(IDataRow row)
    {
      if (priorityQueue.Contains(row))
      {
        priorityQueue.Remove(row);
        return true;
      }
      return false;
    }

    internal bool IsToDelete(IDataRow row)
    {
      return toDelete.Contains(row);
    }

    internal void AddToDelete(IDataRow row)
    {
      toDelete.Add(row);
    }

    internal void AddToPriorityQueue(IDataRow row)
    {
      priorityQueue.Add(row);
    }

    internal void DeleteAddressRows(int skipCount, string channelId, string addressStr)
    {
      // Matches the channel exactly and the address case-insensitively. Matches at positions up to
      // skipCount are only marked for deletion, and later ones are removed at once. After a
      // removal itemNum is not advanced, because the next row shifts into that position. E.g. with
      // skipCount 1, matches at 0 and 1 are marked and a match at 3 is removed.
      for (var itemNum = 0; itemNum < hubIndex.Count; )
      {
        var row = hubIndex[itemNum];
        var address = GetAddress(row);
        var channel = GetChannel(row);
        if (channelId == channel && String.Compare(addressStr, address, true) == 0)
        {
          if (itemNum <= skipCount)
          {
            AddToDelete(row);
          }
          else
          {
            Remove(row);
            continue;
          }
        }
        itemNum++;
      }
    }

    /// <summary>
    /// Delete all index records for address
    /// </summary>
    /// <returns>true if any record was deleted from other channel</returns>
    internal bool DeleteAddressRowsFromAnotherChannel(string anotherChannelId, string address)
    {
      bool isWaitRequired = false;
      // Removes matching rows on every channel; the position stays put after a removal because the
      // following row moves into it.
      for (var itemNum = 0; itemNum < hubIndex.Count; )
      {
        var row = hubIndex[itemNum];
        var address2 = GetAddress(row);
        if (String.Compare(address, address2, true) == 0)
        {
          var channelId = GetChannel(row);
          Remove(row);
          if (channelId != anotherChannelId)
          {
            isWaitRequired = true;
          }
        }
        else
        {
          itemNum++;
        }
      }
      return isWaitRequired;
    }

    internal bool HasOnlyOneChannel(ICommunicationChannel channel)
    {
      // True for an empty index, and also when every row's channel equals channel.ID.
      bool hasOnlyOneChannel = true;
      lock (SyncRoot)
      {
        foreach (var row in hubIndex)
        {
          var anotherChannelId = GetChannel(row);
          if (anotherChannelId != channel.ID)
          {
            hasOnlyOneChannel = false;
            break;
          }
        }
      }
      return hasOnlyOneChannel;
    }

    internal void RenameRows(string from, string to)
    {
      // Rewrites the prefix of non-move addresses, e.g. from "a/b" to "c/d" turns "a/b/x" into
      // "c/d/x"; StartsWith is case-sensitive here.
      foreach (var row in hubIndex)
      {
        var addressStr = GetAddress(row);
        var address = new MessageAddress(addressStr);
        if (!address.IsMoveOrRename && address.ResourceAddress.StartsWith(from))
        {
          address.ResourceAddress = to + address.ResourceAddress.Substring(from.Length);
          row[AddressFieldIndex] = address.ToString();
          hubIndex.Update(row);
        }
      }
    }

    internal IDataRow GetNextRow(int skipCount)
    {
      // Returns the head of the priority list without removing it; RemoveFromPriorityQueue takes
      // it off.
      if (priorityQueue.Count > 0)
      {
        return priorityQueue[0];
      }
      // Otherwise returns the row at position skipCount in table order, e.g. skipCount 2 gives the
      // third row, or null when the table has fewer rows.
      foreach (var indexRow in hubIndex)
      {
        if (skipCount == 0)
        {
          return indexRow;
        }
        skipCount--;
      }
      return null;
    }
    #endregion
  }
}
