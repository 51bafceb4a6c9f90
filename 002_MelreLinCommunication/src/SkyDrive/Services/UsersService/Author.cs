/*
 * Maps an author element for XmlSerializer: name and uri in the default namespace, and the small
 * photo, cid and menu-code elements in a separate schema namespace.
 */
using System;
using System.Xml.Serialization;

namespace MelreLin.Communication.SkyDrive.Services.UsersService
{
	[Serializable]
	public class Author
	{
		[XmlElement("name")]
		public string Name {
			get;
			set;
		}
		[XmlElement("uri")]
		public string PhotoUrl {
			get;
			set;
		}

		[XmlElement("uriSmall", Namespace = "http://api.live.com/schemas")]
		public string SmallPhotoUrl {
			get;
			set;
		}
		/// <summary>
		/// Deserialization throws if the cid text is not a valid long.
		/// </summary>
		[XmlElement("cid", Namespace = "http://api.live.com/schemas")]
		public long CID {
			get;
			set;
		}
		[XmlElement("menuCodes", Namespace = "http://api.live.com/schemas")]
		public string MenuCodes {
			get;
			set;
		}
	}
}
