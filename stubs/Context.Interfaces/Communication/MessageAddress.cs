// Stands in for the host framework's Context.Interfaces.Communication.MessageAddress.
//
// Text form of an address (what ToString writes and the string constructor reads):
//
//     [scheme://]path[|Command[|newPath]][?name=value&name=value...]
//
//   path      the resource path, relative, '/'-separated; a folder ends with '/'
//             ("docs/", "docs/a.txt"). The text always begins with it (after the scheme), so
//             sorting addresses in descending order puts children before their parent folder.
//   scheme    optional channel prefix such as "skydrive://"; ResourceAddress leaves it out.
//   Command   "Delete", "Rename" or "Move" ("docs/a.txt|Delete", "docs/old/|Delete").
//   newPath   the full new path for Rename and Move, without a scheme
//             ("docs/a.txt|Rename|docs/b.txt", "docs/a.txt|Move|other/a.txt").
//   ?...      marks a query (IsQuery): "docs/?IsRecursive=true", "?" alone queries the root.
//
// '|' and '?' cannot occur in file names on Windows or OneDrive, so a plain path is also a
// valid address and no escaping is needed. The form does not use ';', which
// SkyDriveCommunicationChannel.GetExternalAddress may rewrite inside names.
using System;
using System.Collections.Generic;
using System.Text;

namespace Context.Interfaces.Communication
{
    public class MessageAddress
    {
        public const char PathSeparator = '/';

        private const char CommandSeparator = '|';
        private const char QuerySeparator = '?';
        private const string SchemeSeparator = "://";

        private readonly string scheme = string.Empty;
        private readonly Dictionary<string, string> parameters = new Dictionary<string, string>();
        private bool isQuery;

        public MessageAddress(string address)
        {
            int end = address.IndexOfAny(new[] { CommandSeparator, QuerySeparator });
            if (end < 0)
                end = address.Length;

            int schemeEnd = address.IndexOf(SchemeSeparator, StringComparison.Ordinal);
            if (schemeEnd >= 0 && schemeEnd < end && schemeEnd < address.IndexOf(PathSeparator))
            {
                this.scheme = address.Substring(0, schemeEnd + SchemeSeparator.Length);
            }

            this.ResourceAddress = address.Substring(this.scheme.Length, end - this.scheme.Length);

            if (end < address.Length && address[end] == CommandSeparator)
            {
                int queryStart = address.IndexOf(QuerySeparator, end);
                if (queryStart < 0)
                    queryStart = address.Length;
                string[] command = address.Substring(end + 1, queryStart - end - 1).Split(new[] { CommandSeparator }, 2);
                this.Command = command[0];
                if (command.Length > 1)
                    this.NewResourceAddress = command[1];
                end = queryStart;
            }

            if (end < address.Length)
            {
                this.isQuery = true;
                foreach (string pair in address.Substring(end + 1).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int i = pair.IndexOf('=');
                    if (i < 0)
                        this.parameters[pair] = string.Empty;
                    else
                        this.parameters[pair.Substring(0, i)] = pair.Substring(i + 1);
                }
            }
        }

        public MessageAddress(string resourceAddress, string command)
        {
            this.ResourceAddress = resourceAddress;
            this.Command = command;
        }

        public MessageAddress(string resourceAddress, string newResourceAddress, string command)
        {
            this.ResourceAddress = resourceAddress;
            this.NewResourceAddress = newResourceAddress;
            this.Command = command;
        }

        /// <summary>The path without the scheme and the command part.</summary>
        public string ResourceAddress { get; set; }

        /// <summary>The full new path of a Rename or Move.</summary>
        public string NewResourceAddress { get; private set; }

        /// <summary>"Delete", "Rename", "Move", or null for a plain change.</summary>
        public string Command { get; set; }

        public bool IsQuery
        {
            get { return this.isQuery; }
        }

        public IDictionary<string, string> Parameters
        {
            get { return this.parameters; }
        }

        public bool IsMoveOrRename
        {
            get { return this.Command == "Rename" || this.Command == "Move"; }
        }

        public bool IsDelete
        {
            get { return this.Command == "Delete"; }
        }

        public bool IsFolder
        {
            get { return this.ResourceAddress.EndsWith(PathSeparator.ToString(), StringComparison.Ordinal); }
        }

        /// <summary>
        /// Rename: the new leaf name (a folder's without its trailing '/'). Move: the full new path.
        /// </summary>
        public string NewName
        {
            get
            {
                if (this.Command == "Rename" && this.NewResourceAddress != null)
                    return GetFileName(this.NewResourceAddress.TrimEnd(PathSeparator));
                return this.NewResourceAddress;
            }
        }

        /// <summary>"a/b/f.txt" gives "a/b/"; a path without '/' gives "".</summary>
        public static string GetFolderName(string path)
        {
            return path.Substring(0, path.LastIndexOf(PathSeparator) + 1);
        }

        /// <summary>The text after the last '/': "a/b/f.txt" gives "f.txt", "a/b/" gives "".</summary>
        public static string GetFileName(string path)
        {
            return path.Substring(path.LastIndexOf(PathSeparator) + 1);
        }

        /// <summary>The parent folder of a file or folder path: "a/b/" and "a/b" both give "a/".</summary>
        public static string GetParentFolderName(string path)
        {
            return GetFolderName(path.TrimEnd(PathSeparator));
        }

        /// <summary>"a/" + "f" and "a" + "f" give "a/f"; an empty or null folder gives name.</summary>
        public static string Combine(string folder, string name)
        {
            if (string.IsNullOrEmpty(folder))
                return name;
            if (folder[folder.Length - 1] == PathSeparator)
                return folder + name;
            return folder + PathSeparator + name;
        }

        /// <summary>
        /// Replaces a trailing oldExtension (ordinal) of the path and of the new path of an address;
        /// the rest of the address is kept.
        /// </summary>
        public static string ChangeExtension(string address, string oldExtension, string newExtension)
        {
            var messageAddress = new MessageAddress(address);
            messageAddress.ResourceAddress = ReplaceEnd(messageAddress.ResourceAddress, oldExtension, newExtension);
            if (messageAddress.NewResourceAddress != null)
                messageAddress.NewResourceAddress = ReplaceEnd(messageAddress.NewResourceAddress, oldExtension, newExtension);
            return messageAddress.ToString();
        }

        private static string ReplaceEnd(string path, string oldEnd, string newEnd)
        {
            if (!path.EndsWith(oldEnd, StringComparison.Ordinal))
                return path;
            return path.Substring(0, path.Length - oldEnd.Length) + newEnd;
        }

        public override string ToString()
        {
            var text = new StringBuilder(this.scheme).Append(this.ResourceAddress);
            if (!string.IsNullOrEmpty(this.Command))
            {
                text.Append(CommandSeparator).Append(this.Command);
                if (this.NewResourceAddress != null)
                    text.Append(CommandSeparator).Append(this.NewResourceAddress);
            }

            if (this.isQuery)
            {
                text.Append(QuerySeparator);
                bool first = true;
                foreach (KeyValuePair<string, string> parameter in this.parameters)
                {
                    if (!first)
                        text.Append('&');
                    text.Append(parameter.Key).Append('=').Append(parameter.Value);
                    first = false;
                }
            }

            return text.ToString();
        }
    }
}
