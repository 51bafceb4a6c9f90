// Stands in for OneDrive's storage: the account's files and folders are real files and folders
// under one folder. Item ids ("<CID>!<n>") and the dates items were added are kept in the file
// ".index" there, so ids survive renames, moves and restarts. Names starting with '.' are the
// service's own (the index, uploads in progress) and are not listed; the channel never sends
// such names, it writes a leading '.' as U+2024.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Newtonsoft.Json.Linq;

namespace SkyDriveServer
{
	internal class DriveStore
	{
		private const string RootId = "root";
		private const string IndexFile = ".index";

		private class Entry
		{
			public string Id;
			public string Path;     // relative, '/'-separated; "" for the root
			public DateTime Added;
		}

		private class UploadSession
		{
			public string FolderPath;
			public string Name;
			public string TempFile;
			public DateTime? Modified;
			public long Received;
		}

		private readonly string root;
		private readonly object sync = new object();
		private readonly Dictionary<string, Entry> byId = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, Entry> byPath = new Dictionary<string, Entry>(StringComparer.Ordinal);
		private readonly Dictionary<string, UploadSession> uploads = new Dictionary<string, UploadSession>();
		private int lastNumber;

		public DriveStore(string folder, string account)
		{
			root = System.IO.Path.GetFullPath(folder);
			Directory.CreateDirectory(root);
			using (MD5 md5 = MD5.Create())
				Cid = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(account.ToLowerInvariant())), 0, 8).Replace("-", "");

			Add(new Entry { Id = RootId, Path = "" });
			string index = System.IO.Path.Combine(root, IndexFile);
			if (File.Exists(index))
			{
				foreach (string line in File.ReadAllLines(index))
				{
					string[] fields = line.Split(new[] { '\t' }, 3);
					if (Exists(fields[2]))
						Add(new Entry { Id = fields[0], Added = new DateTime(long.Parse(fields[1]), DateTimeKind.Utc), Path = fields[2] });
					lastNumber = Math.Max(lastNumber, int.Parse(fields[0].Substring(fields[0].IndexOf('!') + 1)));
				}
			}
		}

		/// <summary>
		/// The account's id, 16 hex digits derived from the account name.
		/// </summary>
		public string Cid { get; private set; }

		public List<JObject> List(string folderId)
		{
			lock (sync)
			{
				Entry folder = GetFolder(folderId);
				List<string> names = new List<string>();
				foreach (string full in Directory.GetFileSystemEntries(Full(folder.Path)))
				{
					string name = System.IO.Path.GetFileName(full);
					if (!name.StartsWith("."))
						names.Add(name);
				}
				names.Sort(StringComparer.OrdinalIgnoreCase);

				int numbered = lastNumber;
				List<JObject> children = new List<JObject>();
				foreach (string name in names)
					children.Add(Describe(GetEntry(Combine(folder.Path, name), null)));
				if (lastNumber != numbered)
					Save();
				return children;
			}
		}

		public JObject AddFolder(string parentId, string name)
		{
			lock (sync)
			{
				Entry parent = GetFolder(parentId);
				string path = Combine(parent.Path, name);
				CheckFree(parent.Path, name, null, true);
				Directory.CreateDirectory(Full(path));
				Entry entry = GetEntry(path, DateTime.UtcNow);
				Touch(path);
				Save();
				return Describe(entry);
			}
		}

		public void Delete(string id)
		{
			lock (sync)
			{
				Entry entry = GetItem(id);
				if (Directory.Exists(Full(entry.Path)))
					Directory.Delete(Full(entry.Path), true);
				else
					File.Delete(Full(entry.Path));
				foreach (Entry e in Below(entry.Path))
				{
					byId.Remove(e.Id);
					byPath.Remove(e.Path);
				}
				Touch(entry.Path);
				Save();
			}
		}

		/// <summary>
		/// Moves the item into the target folder; the id stays and is returned as the new id.
		/// </summary>
		public string Move(string id, string targetId)
		{
			lock (sync)
			{
				Entry entry = GetItem(id);
				Entry target = GetFolder(targetId);
				string name = System.IO.Path.GetFileName(Full(entry.Path));
				CheckFree(target.Path, name, entry, true);
				MoveEntry(entry, Combine(target.Path, name));
				return entry.Id;
			}
		}

		public JObject Rename(string id, string name)
		{
			lock (sync)
			{
				Entry entry = GetItem(id);
				string parent = Parent(entry.Path);
				CheckFree(parent, name, entry, true);
				MoveEntry(entry, Combine(parent, name));
				return Describe(entry);
			}
		}

		public string GetFilePath(string id)
		{
			lock (sync)
			{
				Entry entry = GetItem(id);
				if (!File.Exists(Full(entry.Path)))
					throw new DriveException(404, 3000, "Not a file: " + id);
				return Full(entry.Path);
			}
		}

		public string StartUpload(string folderId, string name, DateTime? modified)
		{
			lock (sync)
			{
				Entry folder = GetFolder(folderId);
				CheckFree(folder.Path, name, null, false);
				string session = Guid.NewGuid().ToString("N");
				uploads.Add(session, new UploadSession { FolderPath = folder.Path, Name = name, Modified = modified, TempFile = System.IO.Path.Combine(root, ".upload-" + session) });
				File.WriteAllBytes(uploads[session].TempFile, new byte[0]);
				return session;
			}
		}

		/// <summary>
		/// Appends a fragment that starts where the received bytes end; returns the bytes received.
		/// </summary>
		public long AppendUpload(string session, long from, Stream data)
		{
			lock (sync)
			{
				UploadSession upload = GetUpload(session);
				if (from != upload.Received)
					throw new DriveException(416, 416, string.Format("Fragment starts at {0}, {1} bytes received.", from, upload.Received));
				using (FileStream file = new FileStream(upload.TempFile, FileMode.Append))
					data.CopyTo(file);
				upload.Received = new FileInfo(upload.TempFile).Length;
				return upload.Received;
			}
		}

		/// <summary>
		/// Puts the uploaded file in its folder, replacing a file of the same name (which keeps its
		/// id), and answers its entry.
		/// </summary>
		public JObject FinishUpload(string session)
		{
			lock (sync)
			{
				UploadSession upload = GetUpload(session);
				uploads.Remove(session);
				string path = Combine(upload.FolderPath, upload.Name);
				foreach (string full in Directory.GetFiles(Full(upload.FolderPath)))
				{
					if (string.Compare(System.IO.Path.GetFileName(full), upload.Name, StringComparison.OrdinalIgnoreCase) == 0)
					{
						path = Combine(upload.FolderPath, System.IO.Path.GetFileName(full));
						File.Delete(full);
					}
				}
				File.Move(upload.TempFile, Full(path));
				if (upload.Modified.HasValue)
					File.SetLastWriteTimeUtc(Full(path), upload.Modified.Value);
				Entry entry = GetEntry(path, DateTime.UtcNow);
				Touch(path);
				Save();
				return Describe(entry);
			}
		}

		public void CancelUpload(string session)
		{
			lock (sync)
			{
				File.Delete(GetUpload(session).TempFile);
				uploads.Remove(session);
			}
		}

		private UploadSession GetUpload(string session)
		{
			UploadSession upload;
			if (session == null || !uploads.TryGetValue(session, out upload))
				throw new DriveException(400, 400, "No such upload session: " + session);
			return upload;
		}

		private JObject Describe(Entry entry)
		{
			string full = Full(entry.Path);
			string name = System.IO.Path.GetFileName(full);
			JObject item = new JObject();
			item["id"] = entry.Id;
			item["name"] = name;
			item["sharingLevel"] = "Private";
			item["dateAdded"] = entry.Added;
			if (Directory.Exists(full))
			{
				item["type"] = "Folder";
				item["dateModified"] = Directory.GetLastWriteTimeUtc(full);
				return item;
			}
			string mimeType = MimeMapping.GetMimeMapping(name);
			item["type"] = mimeType.StartsWith("image/") ? "Photo" : mimeType.StartsWith("video/") ? "Video" : mimeType.StartsWith("text/") || mimeType == "application/pdf" || mimeType.Contains("word") || mimeType.Contains("excel") || mimeType.Contains("powerpoint") || mimeType.Contains("officedocument") ? "Document" : "File";
			item["mimeType"] = mimeType;
			item["size"] = new FileInfo(full).Length;
			item["dateModified"] = File.GetLastWriteTimeUtc(full);
			item["downloadUrl"] = "https://storage.live.com/items/" + entry.Id + "?filename=" + Uri.EscapeDataString(name);
			return item;
		}

		/// <summary>
		/// A name is taken when an item of the folder has it in any case (except the item being
		/// renamed or moved); an existing file does not count when files may be replaced.
		/// </summary>
		private void CheckFree(string folderPath, string name, Entry except, bool filesCount)
		{
			string full = Full(folderPath);
			foreach (string other in Directory.GetFileSystemEntries(full))
			{
				if (string.Compare(System.IO.Path.GetFileName(other), name, StringComparison.OrdinalIgnoreCase) != 0)
					continue;
				if (except != null && other == Full(except.Path))
					continue;
				if (filesCount || Directory.Exists(other))
					throw new DriveException(403, 1000, "An item named '" + name + "' already exists.");
			}
		}

		private void MoveEntry(Entry entry, string path)
		{
			string oldPath = entry.Path;
			if (Directory.Exists(Full(oldPath)))
				Directory.Move(Full(oldPath), Full(path));
			else
				File.Move(Full(oldPath), Full(path));
			foreach (Entry e in Below(oldPath))
			{
				byPath.Remove(e.Path);
				e.Path = path + e.Path.Substring(oldPath.Length);
				byPath.Add(e.Path, e);
			}
			Touch(oldPath);
			Touch(path);
			Save();
		}

		/// <summary>
		/// The item at path and everything under it.
		/// </summary>
		private List<Entry> Below(string path)
		{
			List<Entry> entries = new List<Entry>();
			foreach (Entry e in byPath.Values)
			{
				if (e.Path == path || e.Path.StartsWith(path + "/"))
					entries.Add(e);
			}
			return entries;
		}

		/// <summary>
		/// A change below a folder changes the modified date of the folder and of every folder
		/// above it, as on the service.
		/// </summary>
		private void Touch(string path)
		{
			DateTime now = DateTime.UtcNow;
			for (string folder = Parent(path); folder != null; folder = folder.Length == 0 ? null : Parent(folder))
				Directory.SetLastWriteTimeUtc(Full(folder), now);
		}

		private Entry GetItem(string id)
		{
			Entry entry;
			if (id == null || !byId.TryGetValue(id, out entry) || entry.Path.Length == 0 || !Exists(entry.Path))
				throw new DriveException(404, 3000, "Item not found: " + id);
			return entry;
		}

		private Entry GetFolder(string id)
		{
			Entry entry;
			if (id == null || !byId.TryGetValue(id, out entry) || !Directory.Exists(Full(entry.Path)))
				throw new DriveException(404, 3000, "Folder not found: " + id);
			return entry;
		}

		/// <summary>
		/// The entry of an existing item, given a new id when it has none yet; added is its date
		/// added then (null: its modified date, for items put in the folder by other means).
		/// </summary>
		private Entry GetEntry(string path, DateTime? added)
		{
			Entry entry;
			if (!byPath.TryGetValue(path, out entry))
			{
				string full = Full(path);
				entry = new Entry { Id = Cid + "!" + (++lastNumber), Path = path, Added = added ?? (Directory.Exists(full) ? Directory.GetLastWriteTimeUtc(full) : File.GetLastWriteTimeUtc(full)) };
				Add(entry);
			}
			return entry;
		}

		private void Add(Entry entry)
		{
			byId[entry.Id] = entry;
			byPath[entry.Path] = entry;
		}

		private void Save()
		{
			StringBuilder index = new StringBuilder();
			foreach (Entry e in byId.Values)
			{
				if (e.Id != RootId)
					index.Append(e.Id).Append('\t').Append(e.Added.Ticks.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(e.Path).Append('\n');
			}
			File.WriteAllText(System.IO.Path.Combine(root, IndexFile), index.ToString());
		}

		private bool Exists(string path)
		{
			return File.Exists(Full(path)) || Directory.Exists(Full(path));
		}

		private string Full(string path)
		{
			return path.Length == 0 ? root : System.IO.Path.Combine(root, path.Replace('/', System.IO.Path.DirectorySeparatorChar));
		}

		private static string Combine(string folder, string name)
		{
			return folder.Length == 0 ? name : folder + "/" + name;
		}

		private static string Parent(string path)
		{
			int slash = path.LastIndexOf('/');
			return slash < 0 ? "" : path.Substring(0, slash);
		}
	}
}
