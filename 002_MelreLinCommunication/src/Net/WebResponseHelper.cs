using System.Net;

namespace MelreLin.Communication.Net
{
	internal static class WebResponseHelper
	{
		/// <summary>
		/// Turns "name=value" into a cookie for the whole domain; the value keeps any further '='.
		/// </summary>
		public static Cookie ParseCookie(string nameValue, string domain)
		{
			int pos = nameValue.IndexOf('=');
			if (pos < 0)
				return new Cookie(nameValue, "", "/", domain);
			return new Cookie(nameValue.Substring(0, pos), nameValue.Substring(pos + 1), "/", domain);
		}

		/// <summary>
		/// Reads the name=value part of each Set-Cookie header, scoped to the host that answered.
		/// </summary>
		public static CookieCollection ParseCookies(HttpWebResponse response)
		{
			CookieCollection cookies = new CookieCollection();
			string[] headers = response.Headers.GetValues("Set-Cookie");
			if (headers != null)
			{
				foreach (string header in headers)
					cookies.Add(ParseCookie(header.Split(';')[0].Trim(), response.ResponseUri.Host));
			}
			return cookies;
		}
	}
}
