/*
 * Maps an element's type and src attributes to Type and Url for XmlSerializer.
 */
using System;
using System.Xml.Serialization;

namespace MelreLin.Communication.SkyDrive.Services.UsersService
{
	[Serializable]
	public class Content
	{
		[XmlAttribute("type")]
		public string Type {
			get;
			set;
		}
		[XmlAttribute("src")]
		public string Url {
			get;
			set;
		}
	}
}
