/*
 * Edits a selective-sync setting held as one "|"-separated string. Setting SelectiveSync splits it
 * into a list, SetFilterPath adds or removes entries, and Update joins the list back into
 * selectiveSync. Entries have the form "path*", or "<path*" when enabled. Refresh must run,
 * usually through the SelectiveSync setter, before any lookup, because the list is null until
 * then.
 */
using System;
using System.Collections.Generic;

namespace MelreLin.Communication.UI.Model
{
    internal class FilterModel
    {
        /// <summary>
        /// Null until Refresh runs.
        /// </summary>
        List<string> filters;

        public FilterModel()
        {
        }

        private string selectiveSync;

        public string SelectiveSync
        {
            get { return selectiveSync; }
            set
            {
                this.selectiveSync = value;
                this.Refresh();
            }
        }

        public void Refresh()
        {
            // Empty segments are dropped. Example: "a*||<b*" gives the entries "a*" and "<b*".
            filters = new List<string>(selectiveSync.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries));
        }

        public void Update()
        {
            // Writes only the backing field, so Refresh does not run again.
            selectiveSync = String.Join("|", filters.ToArray());
        }

        public bool HasFilterPath(string path)
        {
            return FindFilter(path) >= 0;
        }

        public bool HasChildFilterPath(string path)
        {
            return FindChildFilter(path) >= 0;
        }

        public void SetFilterPath(string path, bool enabled)
        {
            while (RemoveChildFilter(path)) ;

            // An exact entry is toggled off by removal; otherwise a new entry is added. Example:
            // with ["a/b*"], SetFilterPath("a", true) removes "a/b*", finds no "a" entry, and adds
            // "<a*".
            if (!RemoveFilter(path))
            {
                if (enabled)
                    path = "<" + path + "*";
                else
                    path += "*";
                filters.Add(path);
            }
        }

        private int FindFilter(string path)
        {
            for (int i = 0; i < filters.Count; i++)
            {
                var filter = filters[i];
                if (filter == null || filter.Length < 1)
                    continue;

                int startIndex = 0;
                int length = filter.Length;

                // Strips a trailing '*' and a leading '<' so only the path text is compared.
                // Example: "<a/b*" compares as "a/b".
                if (filter[length - 1] == '*')
                {
                    length--;
                }

                if (filter[0] == '<')
                {
                    startIndex++;
                    length--;
                }

                // The lengths must be equal and the text match exactly, so "a/b" matches "<a/b*"
                // but "a" does not. The comparison is case-sensitive.
                if (path.Length == length && String.Compare(filter, startIndex, path, 0, length) == 0)
                {
                    return i;
                }
            }
            return -1;
        }

        private int FindChildFilter(string path)
        {
            for (int i = 0; i < filters.Count; i++)
            {
                var filter = filters[i];
                if (filter == null || filter.Length < 1)
                    continue;

                int startIndex = 0;
                int length = filter.Length;

                if (filter[length - 1] == '*')
                {
                    length--;
                }

                if (filter[0] == '<')
                {
                    startIndex++;
                    length--;
                }

                // Matches when the stripped filter is longer than path and begins with it. Because
                // this is a plain character prefix, "a" matches both "a/b*" and "ab*".
                if (path.Length < length && String.Compare(filter, startIndex, path, 0, path.Length) == 0)
                {
                    return i;
                }
            }
            return -1;
        }

        private bool RemoveFilter(string path)
        {
            // Removes only the first exact match.
            var index = FindFilter(path);
            if (index < 0)
                return false;

            filters.RemoveAt(index);
            return true;
        }

        private bool RemoveChildFilter(string path)
        {
            var index = FindChildFilter(path);
            if (index < 0)
                return false;

            filters.RemoveAt(index);
            return true;
        }
    }
}
