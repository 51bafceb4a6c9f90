using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace MelreLin.Communication.Net
{
	/// <summary>
	/// Small HTTP helper that API2 signs in and lists with. It keeps one cookie jar: every request
	/// sends the jar and every response merges its cookies back into it.
	/// </summary>
	internal class HttpLib
	{
		private CookieCollection curCookies = new CookieCollection();

		public void ClearCurCookies()
		{
			curCookies = new CookieCollection();
		}

		/// <summary>
		/// The live jar, not a copy: cookies added to it go out with the next request.
		/// </summary>
		public CookieCollection GetCurrentCookies()
		{
			return curCookies;
		}

		/// <summary>
		/// Cookies with a version are sent in the "$Version=1; name=value; $Path=/" form, which the
		/// service does not read; plain cookies are sent as name=value.
		/// </summary>
		public void RemoveCookieVersion()
		{
			foreach (Cookie cookie in curCookies)
				cookie.Version = 0;
		}

		public string GetUrlRespHtml(string url)
		{
			return GetUrlRespHtml(url, null, null, null, 0, null);
		}

		public string GetUrlRespHtml(string url, Dictionary<string, string> opts)
		{
			return GetUrlRespHtml(url, opts, null, null, 0, null);
		}

		/// <summary>
		/// GET, or POST when postDict (a form) or postData (a raw body) is given. An empty charset
		/// reads the body as UTF-8; a timeout of 0 keeps the default.
		/// </summary>
		public string GetUrlRespHtml(string url, Dictionary<string, string> headers, string charset, Dictionary<string, string> postDict, int timeout, string postData)
		{
			Encoding encoding = string.IsNullOrEmpty(charset) ? Encoding.UTF8 : Encoding.GetEncoding(charset);
			using (HttpWebResponse resp = GetUrlResponse(url, headers, postDict, timeout, postData))
			using (StreamReader reader = new StreamReader(resp.GetResponseStream(), encoding))
			{
				return reader.ReadToEnd();
			}
		}

		public HttpWebResponse GetUrlResponse(string url)
		{
			return GetUrlResponse(url, null, null, 0, null);
		}

		public HttpWebResponse GetUrlResponse(string url, Dictionary<string, string> opts, Dictionary<string, string> postDict)
		{
			return GetUrlResponse(url, opts, postDict, 0, null);
		}

		/// <summary>
		/// opts holds request headers plus the option "AllowAutoRedirect". HTTP errors are thrown
		/// as the WebException, so their status text reaches the caller.
		/// </summary>
		private HttpWebResponse GetUrlResponse(string url, Dictionary<string, string> opts, Dictionary<string, string> postDict, int timeout, string postData)
		{
			HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
			req.CookieContainer = new CookieContainer();
			req.CookieContainer.PerDomainCapacity = 40;
			req.CookieContainer.Add(curCookies);
			if (timeout > 0)
				req.Timeout = timeout;

			if (opts != null)
			{
				foreach (KeyValuePair<string, string> opt in opts)
				{
					if (opt.Key == "AllowAutoRedirect")
						req.AllowAutoRedirect = bool.Parse(opt.Value);
					else if (opt.Key == "Accept")
						req.Accept = opt.Value;
					else if (opt.Key == "Referer")
						req.Referer = opt.Value;
					else
						req.Headers[opt.Key] = opt.Value;
				}
			}

			if (postDict != null)
			{
				StringBuilder form = new StringBuilder();
				foreach (KeyValuePair<string, string> field in postDict)
				{
					if (form.Length > 0)
						form.Append('&');
					form.Append(HttpUtility.UrlEncode(field.Key)).Append('=').Append(HttpUtility.UrlEncode(field.Value));
				}
				postData = form.ToString();
				req.ContentType = "application/x-www-form-urlencoded";
			}
			else if (postData != null)
				req.ContentType = "application/json; charset=UTF-8";

			if (postData != null)
			{
				req.Method = "POST";
				byte[] body = Encoding.UTF8.GetBytes(postData);
				req.ContentLength = body.Length;
				using (Stream stream = req.GetRequestStream())
					stream.Write(body, 0, body.Length);
			}

			HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
			UpdateLocalCookies(resp.Cookies, ref curCookies);
			return resp;
		}

		/// <summary>
		/// Adds the received cookies to local, replacing those with the same name, domain and path.
		/// </summary>
		public void UpdateLocalCookies(CookieCollection got, ref CookieCollection local)
		{
			if (local == null)
				local = new CookieCollection();
			local.Add(got);
		}

		public bool ExtractSingleStr(string pattern, string input, out string value)
		{
			Match match = Regex.Match(input, pattern);
			value = match.Success ? match.Groups[1].Value : "";
			return match.Success;
		}

		public string EncodeExclamationSign(string s)
		{
			return s.Replace("!", "%21");
		}
	}
}
