using System;
using System.Collections.Generic;

namespace MelreLin.Communication.Net
{
	/// <summary>
	/// GetItems answer: {"items":[{"folder":{"children":[...]}}]}. Field names are the JSON names.
	/// AddFolder and a finished upload answer with a single Child.
	/// </summary>
	internal class Items
	{
		public List<Item> items;

		internal class Item
		{
			public Folder folder;
		}

		internal class Folder
		{
			public List<Child> children;
		}

		/// <summary>
		/// One folder entry. type is "Folder" (or "Library") for folders and the file kind
		/// otherwise: "Document", "Photo", "Video", "Favorite" or "File".
		/// </summary>
		internal class Child
		{
			public string id;
			public string name;
			public string type;
			public string mimeType;
			public long size;
			public DateTime? dateAdded;
			public DateTime? dateModified;
			public string sharingLevel;
			public string downloadUrl;
		}
	}
}
