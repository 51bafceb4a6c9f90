using System;
using System.Xml.Serialization;

namespace MelreLin.Communication.SkyDrive.Services.UsersService
{
	/// <summary>
	/// One entry of a folder listing as the Web*Helper classes read it.
	/// </summary>
	[Serializable]
	public class FolderItemEntry
	{
		/// <summary>
		/// "Folder" or "Library" for folders, otherwise the file kind.
		/// </summary>
		[XmlElement("type")]
		public string Type {
			get;
			set;
		}
		[XmlElement("content")]
		public Content Content {
			get;
			set;
		}
		[XmlElement("category")]
		public string Category {
			get;
			set;
		}
	}
}
