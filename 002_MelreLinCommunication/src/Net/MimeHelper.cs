using System.Web;

namespace MelreLin.Communication.Net
{
	internal static class MimeHelper
	{
		/// <summary>
		/// MIME type by extension; "application/octet-stream" when unknown, never null.
		/// </summary>
		public static string GetContentType(string fileName)
		{
			return MimeMapping.GetMimeMapping(fileName ?? "");
		}
	}
}
