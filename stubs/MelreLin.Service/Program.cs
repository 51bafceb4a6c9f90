// Stands in for the host framework's service program, which is not part of this repository: it
// reads the product's description, attaches the communication module to the host services and
// runs until the module's HTTP Exit command or Ctrl+C.
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Context.Host;
using Context.Interfaces.Logging;
using MelreLin.Interfaces.Common;

namespace MelreLin.Service
{
	internal static class Program
	{
		private static void Main()
		{
			// A host finds the product's description by its interface in the product assembly.
			var productType = Assembly.Load("MelreLin").GetTypes().First(t => typeof(IProductInfo).IsAssignableFrom(t) && t.IsClass);
			var product = (IProductInfo) Activator.CreateInstance(productType, true);

			var host = new ServiceManager(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
			var log = (ILogService) host.GetService(typeof(ILogService));
			var stop = new ManualResetEvent(false);
			Console.CancelKeyPress += (sender, e) =>
			{
				e.Cancel = true;
				stop.Set();
			};

			log.Log(LogLevel.Info, "{0} {1} starting.", product.ApplicationName, product.ProductVersion);
			host.Attach(new MelreLin.Communication.Module());
			Console.WriteLine("{0} {1} running; Ctrl+C stops it.", product.ApplicationName, product.ProductVersion);

			WaitHandle.WaitAny(new[] { host.Closed, stop });
			host.Dispose();
			log.Log(LogLevel.Info, "{0} stopped.", product.ApplicationName);
		}
	}
}
