// Stands in for the OneDrive web service (onedrive.live.com, login.live.com,
// skyapi.onedrive.live.com, storage.live.com) and its sign-in, which cannot be reached here. It
// answers on 127.0.0.1 the requests API2 and SkyDriveClient make once MELRELIN_ONEDRIVE_URL points
// at it: a request to https://<host>/<path> arrives as /<host>/<path>. One account, given on the
// command line; the files and folders are kept for real in the given folder.
//   SkyDriveServer.exe <port> <account> <password> <folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace SkyDriveServer
{
	internal static class Program
	{
		private static int Main(string[] args)
		{
			if (args.Length < 4)
			{
				Console.Error.WriteLine("Usage: SkyDriveServer.exe <port> <account> <password> <folder>");
				return 400;
			}

			OneDriveService oneDrive = new OneDriveService(args[1], args[2], new DriveStore(args[3], args[1]));

			// Handlers by the service host, the first segment of the request path.
			Dictionary<string, Action<HttpListenerContext, string>> hosts = new Dictionary<string, Action<HttpListenerContext, string>>(StringComparer.OrdinalIgnoreCase);
			hosts.Add("onedrive.live.com", oneDrive.Home);
			hosts.Add("login.live.com", oneDrive.Login);
			hosts.Add("skyapi.onedrive.live.com", oneDrive.Api);
			hosts.Add("storage.live.com", oneDrive.Storage);

			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
			listener.Start();
			Console.WriteLine("SkyDriveServer listening on http://127.0.0.1:{0}/ for {1}, files in {2}", args[0], args[1], Path.GetFullPath(args[3]));

			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				ThreadPool.QueueUserWorkItem(delegate { Serve(context, hosts); });
			}
		}

		private static void Serve(HttpListenerContext context, Dictionary<string, Action<HttpListenerContext, string>> hosts)
		{
			try
			{
				string path = context.Request.RawUrl.Split('?')[0];
				int slash = path.IndexOf('/', 1);
				string host = slash < 0 ? path.Substring(1) : path.Substring(1, slash - 1);
				Action<HttpListenerContext, string> handler;
				if (hosts.TryGetValue(host, out handler))
					handler(context, slash < 0 ? "/" : path.Substring(slash));
				else
					Reply(context, 404, "text/plain", "Unknown service host: " + host);
			}
			catch (Exception e)
			{
				// A refusal of the service goes back as its error JSON; anything else is a fault.
				DriveException refusal = e as DriveException;
				if (refusal == null)
					Console.Error.WriteLine("{0} {1}: {2}", context.Request.HttpMethod, context.Request.RawUrl, e);
				try
				{
					if (refusal != null)
						Reply(context, refusal.Status, "application/json", refusal.ToJson());
					else
						Reply(context, 500, "text/plain", e.Message);
				}
				catch (Exception)
				{
					// The answer had begun or the client has gone.
				}
			}
			finally
			{
				try
				{
					context.Response.Close();
				}
				catch (Exception)
				{
				}
			}
		}

		internal static void Reply(HttpListenerContext context, int status, string contentType, string body)
		{
			byte[] data = Encoding.UTF8.GetBytes(body);
			context.Response.StatusCode = status;
			context.Response.ContentType = contentType + "; charset=utf-8";
			context.Response.ContentLength64 = data.Length;
			context.Response.OutputStream.Write(data, 0, data.Length);
		}

		internal static string ReadBody(HttpListenerContext context)
		{
			using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
				return reader.ReadToEnd();
		}
	}

	/// <summary>
	/// A refusal the service answers with {"error":{"code":...,"message":...}}: code 1000 for a
	/// name that is taken, 3000 for an item that does not exist.
	/// </summary>
	internal class DriveException : Exception
	{
		public readonly int Status;
		public readonly int Code;

		public DriveException(int status, int code, string message)
			: base(message)
		{
			Status = status;
			Code = code;
		}

		public string ToJson()
		{
			return "{\"error\":{\"code\":" + Code + ",\"message\":" + Newtonsoft.Json.JsonConvert.ToString(Message) + "}}";
		}
	}
}
