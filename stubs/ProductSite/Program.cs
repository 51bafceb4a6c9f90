// Stands in for the product site (Constants.ProductSite), which cannot be had here: its customer
// service, which gives the tray UI a customer ticket for an account, and its error feedback
// (Constants.FeedbackUrl), which takes error reports from a ticket's holder. It listens on
// 127.0.0.1 and keeps the customers and reports as files in the folder it is given:
//
//     mono bin/ProductSite.exe <port> <folder>
//
//   POST /customer            form login, product, version -> a new ticket (text);
//                             appends "ticket<TAB>login<TAB>product<TAB>version" to customers.txt
//   POST /feedback/...        form ticket, version, message, log -> "OK"; writes
//                             reports/<n>.txt; 403 when the ticket is not in customers.txt
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;

namespace ProductSite
{
	internal static class Program
	{
		private static string folder;

		private static void Main(string[] args)
		{
			folder = Path.GetFullPath(args[1]);
			Directory.CreateDirectory(Path.Combine(folder, "reports"));

			var listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
			listener.Start();
			Console.WriteLine("Product site stand-in on 127.0.0.1:{0}, files in {1}", args[0], folder);
			while (true)
			{
				var ctx = listener.GetContext();
				int status = 200;
				string answer;
				try
				{
					answer = Handle(ctx.Request, ref status);
				}
				catch (Exception ex)
				{
					status = 500;
					answer = ex.Message;
				}
				Console.WriteLine("{0} {1} -> {2}", ctx.Request.HttpMethod, ctx.Request.Url.AbsolutePath, status);
				var bytes = Encoding.UTF8.GetBytes(answer);
				ctx.Response.StatusCode = status;
				ctx.Response.ContentType = "text/plain; charset=utf-8";
				ctx.Response.ContentLength64 = bytes.Length;
				ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
				ctx.Response.Close();
			}
		}

		private static string Handle(HttpListenerRequest request, ref int status)
		{
			NameValueCollection form;
			using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
				form = HttpUtility.ParseQueryString(reader.ReadToEnd());

			var path = request.Url.AbsolutePath;
			var customers = Path.Combine(folder, "customers.txt");
			if (request.HttpMethod == "POST" && path == "/customer")
			{
				if (String.IsNullOrEmpty(form["login"]))
				{
					status = 400;
					return "login is required";
				}
				var ticket = Guid.NewGuid().ToString("N");
				File.AppendAllText(customers, String.Join("\t", ticket, form["login"], form["product"], form["version"]) + Environment.NewLine);
				return ticket;
			}

			if (request.HttpMethod == "POST" && path.StartsWith("/feedback/"))
			{
				var known = File.Exists(customers) && File.ReadAllLines(customers).Any(line => line.Split('\t')[0] == form["ticket"]);
				if (!known)
				{
					status = 403;
					return "unknown customer ticket";
				}
				var reports = Path.Combine(folder, "reports");
				var name = Path.Combine(reports, (Directory.GetFiles(reports).Length + 1) + ".txt");
				File.WriteAllText(name, String.Format("Ticket: {0}\nVersion: {1}\nPath: {2}\n\n{3}\n\n--- log ---\n{4}", form["ticket"], form["version"], path, form["message"], form["log"]));
				return "OK";
			}

			status = 404;
			return "not found";
		}
	}
}
