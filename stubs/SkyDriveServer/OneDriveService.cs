// Stands in for the OneDrive service's pages and calls: the sign-in pages, the home page, the
// API/2 calls (GetItems, AddFolder, DeleteItems, MoveItems, UpdateItem), the downloads and the
// BITS-style upload. Every call but the sign-in needs the session cookie the sign-in sets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SkyDriveServer
{
	internal class OneDriveService
	{
		private const string SessionCookie = "MSPAuth";
		private const string AppId = "1141147648";
		private const string PostUrl = "https://login.live.com/ppsecure/post.srf?wa=wsignin1.0&wreply=https%3a%2f%2fonedrive.live.com%2f";

		private readonly string account;
		private readonly string password;
		private readonly DriveStore store;
		// Sign-in form tokens handed out and not used yet.
		private readonly HashSet<string> formTokens = new HashSet<string>();
		// Session cookie -> canary of the session.
		private readonly Dictionary<string, string> sessions = new Dictionary<string, string>();

		public OneDriveService(string account, string password, DriveStore store)
		{
			this.account = account;
			this.password = password;
			this.store = store;
		}

		/// <summary>
		/// onedrive.live.com: "?gologin=1" sends to the sign-in page; the home page carries the
		/// account, its cid and the FilesConfig of the session, or no account when not signed in.
		/// </summary>
		public void Home(HttpListenerContext context, string path)
		{
			if (context.Request.QueryString["gologin"] == "1")
			{
				Program.Reply(context, 200, "text/html", "<html><head><meta http-equiv=\"refresh\" content=\"0;url=https://login.live.com/login.srf?wa=wsignin1.0&amp;wreply=https%3a%2f%2fonedrive.live.com%2f\" /></head><body></body></html>");
				return;
			}

			string canary = GetCanary(context);
			if (canary == null)
			{
				Program.Reply(context, 200, "text/html", "<html><head><title>OneDrive</title></head><body>Sign in to OneDrive.</body></html>");
				return;
			}
			string user = JsonConvert.ToString(account).Replace("@", "\\u0040");
			Program.Reply(context, 200, "text/html", "<html><head><title>OneDrive</title><script>var $Config={\"user\":" + user + ",\"hcid\":\"" + store.Cid.ToLowerInvariant() + "\",\"market\":\"en-US\"};FilesConfig={\"canary\":\"" + canary + "\",\"appId\":\"" + AppId + "\"};</script></head><body></body></html>");
		}

		/// <summary>
		/// login.live.com: the sign-in page with its form token, and the form post, which sets the
		/// session cookie for the right account and password only.
		/// </summary>
		public void Login(HttpListenerContext context, string path)
		{
			if (path == "/login.srf")
			{
				string token = Guid.NewGuid().ToString("N");
				lock (formTokens)
					formTokens.Add(token);
				Program.Reply(context, 200, "text/html", "<html><head><script>var ServerData={urlPost:'" + PostUrl + "',sFTTag:'<input type=\"hidden\" name=\"PPFT\" id=\"i0327\" value=\"" + token + "\"/>'};</script></head><body></body></html>");
				return;
			}
			if (path != "/ppsecure/post.srf" || context.Request.HttpMethod != "POST")
				throw new DriveException(404, 3000, "No such page.");

			var form = HttpUtility.ParseQueryString(Program.ReadBody(context));
			bool tokenKnown;
			lock (formTokens)
				tokenKnown = formTokens.Remove(form["PPFT"] ?? "");
			if (!tokenKnown || string.Compare(form["login"], account, StringComparison.OrdinalIgnoreCase) != 0 || form["passwd"] != password)
			{
				Program.Reply(context, 200, "text/html", "<html><body>The account or password is incorrect.</body></html>");
				return;
			}

			string session = Guid.NewGuid().ToString("N");
			lock (sessions)
				sessions.Add(session, Guid.NewGuid().ToString("N"));
			context.Response.AppendHeader("Set-Cookie", SessionCookie + "=" + session + "; path=/; HttpOnly");
			Program.Reply(context, 200, "text/html", "<html><body>Signed in.</body></html>");
		}

		/// <summary>
		/// skyapi.onedrive.live.com/API/2/...: the drive calls API2 makes.
		/// </summary>
		public void Api(HttpListenerContext context, string path)
		{
			CheckSession(context);
			JObject body = context.Request.HttpMethod == "POST" ? JObject.Parse(Program.ReadBody(context)) : null;
			switch (path)
			{
				case "/API/2/GetItems":
					int start = int.Parse(context.Request.QueryString["si"] ?? "0");
					int size = int.Parse(context.Request.QueryString["ps"] ?? "200");
					List<JObject> children = store.List(context.Request.QueryString["id"]);
					JArray page = new JArray(children.GetRange(Math.Min(start, children.Count), Math.Max(0, Math.Min(size, children.Count - start))).ToArray());
					ReplyJson(context, new JObject(new JProperty("items", new JArray(new JObject(new JProperty("folder", new JObject(new JProperty("children", page))))))));
					break;
				case "/API/2/AddFolder":
					ReplyJson(context, store.AddFolder((string)body["parentId"], (string)body["name"]));
					break;
				case "/API/2/DeleteItems":
					foreach (JToken id in body["items"])
						store.Delete((string)id);
					ReplyJson(context, new JObject());
					break;
				case "/API/2/MoveItems":
					JArray moved = new JArray();
					foreach (JToken id in body["items"])
						moved.Add(new JObject(new JProperty("id", (string)id), new JProperty("newId", store.Move((string)id, (string)body["targetId"]))));
					ReplyJson(context, new JObject(new JProperty("items", moved)));
					break;
				case "/API/2/UpdateItem":
					ReplyJson(context, store.Rename((string)body["id"], (string)body["name"]));
					break;
				default:
					throw new DriveException(404, 3000, "No such call: " + path);
			}
		}

		/// <summary>
		/// storage.live.com: GET /items/{id} downloads a file (the listing's download URL and the
		/// permanent link); BITS_POST /items/{folder id}/{name} uploads one into a folder.
		/// </summary>
		public void Storage(HttpListenerContext context, string path)
		{
			CheckSession(context);
			string[] parts = path.Split('/');
			if (parts.Length == 3 && parts[1] == "items" && context.Request.HttpMethod == "GET")
			{
				string file = store.GetFilePath(Uri.UnescapeDataString(parts[2]));
				using (FileStream stream = File.OpenRead(file))
				{
					context.Response.ContentType = MimeMapping.GetMimeMapping(file);
					context.Response.ContentLength64 = stream.Length;
					stream.CopyTo(context.Response.OutputStream);
				}
				return;
			}
			if (parts.Length == 4 && parts[1] == "items" && context.Request.HttpMethod == "BITS_POST")
			{
				Upload(context, Uri.UnescapeDataString(parts[2]), Uri.UnescapeDataString(parts[3]));
				return;
			}
			throw new DriveException(404, 3000, "No such item: " + path);
		}

		/// <summary>
		/// One packet of a BITS upload: Create-Session, Fragment (Content-Range "bytes a-b/total"),
		/// Close-Session (answers the new file's entry) or Cancel-Session.
		/// </summary>
		private void Upload(HttpListenerContext context, string folderId, string name)
		{
			string packet = context.Request.Headers["BITS-Packet-Type"];
			string session = context.Request.Headers["BITS-Session-Id"];
			context.Response.AppendHeader("BITS-Packet-Type", "Ack");
			switch (packet)
			{
				case "Create-Session":
					string modified = context.Request.Headers["X-Modified"];
					session = store.StartUpload(folderId, name, modified == null ? (DateTime?)null : DateTime.Parse(modified, null, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime());
					context.Response.AppendHeader("BITS-Protocol", context.Request.Headers["BITS-Supported-Protocols"]);
					context.Response.AppendHeader("BITS-Session-Id", session);
					Program.Reply(context, 200, "text/plain", "");
					break;
				case "Fragment":
					string range = context.Request.Headers["Content-Range"];
					long from = long.Parse(range.Substring("bytes ".Length, range.IndexOf('-') - "bytes ".Length));
					long received = store.AppendUpload(session, from, context.Request.InputStream);
					context.Response.AppendHeader("BITS-Received-Content-Range", received.ToString());
					Program.Reply(context, 200, "text/plain", "");
					break;
				case "Close-Session":
					ReplyJson(context, store.FinishUpload(session));
					break;
				case "Cancel-Session":
					store.CancelUpload(session);
					Program.Reply(context, 200, "text/plain", "");
					break;
				default:
					throw new DriveException(400, 400, "Unknown BITS packet: " + packet);
			}
		}

		private string GetCanary(HttpListenerContext context)
		{
			Cookie cookie = context.Request.Cookies[SessionCookie];
			string canary = null;
			if (cookie != null)
			{
				lock (sessions)
					sessions.TryGetValue(cookie.Value, out canary);
			}
			return canary;
		}

		private void CheckSession(HttpListenerContext context)
		{
			if (GetCanary(context) == null)
				throw new DriveException(401, 401, "Not signed in.");
		}

		private static void ReplyJson(HttpListenerContext context, JObject json)
		{
			Program.Reply(context, 200, "application/json", json.ToString(Formatting.None));
		}
	}
}
