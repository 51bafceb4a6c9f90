/*
 * Holds one channel's route and filters; each filter is a '|'-separated string whose split array
 * is built on first read and discarded whenever the filter is reassigned.
 */
namespace MelreLin.Communication.Model
{
  public class ChannelSettings
  {
    private string filter;
    private string firstRunFilter;
    private string[] filterParts;
    private string[] firstRunFilterParts;

    #region Properties
    public string Route { get; set; }
    public bool CombineFirstRunFilter { get; set; }
    public string Filter
    {
      get { return filter; }
      set
      {
        filter = value;
        // Resets the cache so the next FilterParts read splits the new value.
        filterParts = null;
      }
    }
    public string FirstRunFilter
    {
      get { return firstRunFilter; }
      set
      {
        firstRunFilter = value;
        firstRunFilterParts = null;
      }
    }
    public string[] FilterParts
    {
      get
      {
        // Splits on demand, e.g. "a|b" gives ["a", "b"]; a null filter gives null.
        if (filterParts == null && filter != null)
        {
          filterParts = filter.Split('|');
        }
        return filterParts;
      }
    }
    public string[] FirstRunFilterParts
    {
      get
      {
        if (firstRunFilterParts == null && firstRunFilter != null)
        {
          firstRunFilterParts = firstRunFilter.Split('|');
        }
        return firstRunFilterParts;
      }
    }
    #endregion
  }
}
