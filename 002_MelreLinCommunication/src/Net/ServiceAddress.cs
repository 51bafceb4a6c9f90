using System;
using System.Net;

namespace MelreLin.Communication.Net
{
	/// <summary>
	/// Points the OneDrive service addresses at another machine when the environment variable
	/// MELRELIN_ONEDRIVE_URL is set (e.g. http://127.0.0.1:8765, where the stand-in service
	/// stubs/SkyDriveServer answers). A request to https://host/path?query then goes to
	/// MELRELIN_ONEDRIVE_URL/host/path?query. Unset, every address stays as it is.
	/// </summary>
	internal class ServiceAddress : IWebRequestCreate
	{
		public const string Variable = "MELRELIN_ONEDRIVE_URL";

		private static readonly string[] Hosts = { "onedrive.live.com", "skyapi.onedrive.live.com", "login.live.com", "storage.live.com" };

		/// <summary>
		/// Hooks the service hosts into WebRequest.Create, which API2 and the client build all their
		/// requests with. The variable is read per request.
		/// </summary>
		public static void Register()
		{
			ServiceAddress creator = new ServiceAddress();
			foreach (string host in Hosts)
				WebRequest.RegisterPrefix("https://" + host + "/", creator);
		}

		public WebRequest Create(Uri uri)
		{
			string baseUrl = Environment.GetEnvironmentVariable(Variable);
			if (!string.IsNullOrEmpty(baseUrl))
				uri = new Uri(baseUrl.TrimEnd('/') + "/" + uri.Host + uri.PathAndQuery);
			return WebRequest.CreateDefault(uri);
		}
	}
}
