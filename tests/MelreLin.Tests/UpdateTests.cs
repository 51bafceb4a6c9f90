/*
 * Runs the update program as a separate Mono process and checks its exit codes and what it leaves
 * on disk. Each test gets a fresh temp folder with a copy of the program in app. Run points
 * MONO_REGISTRY_PATH at that folder's reg subfolder, so the registry values that WriteFile and
 * RegistryValues store as files are the ones the program reads. The programs the update waits for
 * or stops are copies of sleep started by StartSleep. They are tracked so that Dispose can kill
 * any still running before it deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Xml;
using Xunit;

namespace MelreLin.Tests
{
	/// <summary>
	/// Runs a copy of MelreLin.Update.exe in a temp folder under Mono, with its registry (HKLM) kept in
	/// that folder through MONO_REGISTRY_PATH.
	/// </summary>
	public class UpdateTests : IDisposable
	{
		/// <summary>
		/// Folder of the registry key that the Elevated test fills in and then reads back, relative
		/// to dir.
		/// </summary>
		private const string ArgumentsKey = @"reg/LocalMachine/software/melrelin/melrelin for onedrive/update/arguments";
		/// <summary>
		/// A new Guid for each test instance keeps tests from sharing a folder.
		/// </summary>
		private readonly string dir = Path.Combine(Path.GetTempPath(), "melrelin-update-" + Guid.NewGuid().ToString("N"));
		private readonly string app;
		/// <summary>
		/// Every sleep copy a test starts, so that Dispose can end the ones still running.
		/// </summary>
		private readonly List<Process> sleeps = new List<Process>();

		public UpdateTests()
		{
			app = Path.Combine(dir, "app");
			Directory.CreateDirectory(app);
			// The program is copied from the assembly the test project references, so each test
			// runs it from its own app folder, where its config and log files also land.
			File.Copy(typeof(MelreLin.Update.Program).Assembly.Location, Path.Combine(app, "MelreLin.Update.exe"));
		}

		public void Dispose()
		{
			// Kills the sleeps a test left running, which could otherwise run on for up to 60
			// seconds.
			foreach (Process sleep in sleeps.Where(p => !p.HasExited))
				sleep.Kill();
			Directory.Delete(dir, true);
		}

		/// <summary>
		/// With no arguments the program should exit with 400, which is seen here as 400 &amp; 0xFF
		/// = 144. With Portable and only a list it exits with 1.
		/// </summary>
		[Theory]
		[InlineData(new string[0], 400 & 0xFF)] // Unix keeps the low 8 bits of the exit code 400
		[InlineData(new[] { "Portable", "list.txt" }, 1)]
		public void RefusesToRunWithoutItsArguments(string[] args, int exitCode)
		{
			Assert.Equal(exitCode, Run(args).ExitCode);
		}

		/// <summary>
		/// The old (pre-1.2, root MelreLin) values win unless they lack the user or the log file that
		/// the current (root Context) ones have.
		/// </summary>
		[Theory]
		[InlineData(true, true, false, "old")]
		[InlineData(false, false, true, "new")]
		[InlineData(true, false, true, "new")]
		public void InstallRewritesConfigsFromDefaultsKeepingTheUserValues(bool withOld, bool oldHasLog, bool withNew, string winner)
		{
			// The service config gets an old MelreLin block, a current Context block, or both.
			// Each block has its own login and root folder, so the assertions show which one
			// survived; in the third row the old block lacks the log file, so new wins.
			string configFile = Path.Combine(app, "MelreLin.Service.exe.config");
			File.WriteAllText(configFile, "<configuration>" +
				(withOld ? ConfigBlock("MelreLin", "old", oldHasLog) : "") +
				(withNew ? ConfigBlock("Context", "new", true) : "") + "</configuration>");
			// The tray icon config starts empty and must end up equal to the embedded resource
			// text.
			File.WriteAllText(Path.Combine(app, "MelreLin.TrayIcon.exe.config"), "<configuration />");

			// After Install the values sit under Context whichever root they came from,
			// CheckInterval comes from the defaults, and the MelreLin root is gone.
			Assert.Equal(0, Run("Install").ExitCode);

			var doc = new XmlDocument();
			doc.Load(configFile);
			Assert.Equal(winner + "@example.com", doc.SelectSingleNode("configuration/Context/SkyDrive/add/@Login").Value);
			Assert.Equal("/" + winner, doc.SelectSingleNode("configuration/Context/FileSystem/add/@RootFolder").Value);
			Assert.Equal("1", doc.SelectSingleNode("configuration/Context/SkyDrive/add/@CheckInterval").Value);
			Assert.Null(doc.SelectSingleNode("configuration/MelreLin"));
			Assert.Equal(ResourceHelper.GetResourceString("MelreLin.Update.Resources.MelreLin.TrayIcon.exe.config"),
				File.ReadAllText(Path.Combine(app, "MelreLin.TrayIcon.exe.config")));
		}

		[Fact]
		public void PortableWaitsForTheProgramsThenInstallsTheListedFiles()
		{
			string source = WriteFile("new/a.txt", "new");
			string target = WriteFile("app/a.txt", "old");
			// The list names the source on one line and the target on the next.
			string list = WriteFile("list.txt", source + "\n" + target + "\n");
			// A unique name, passed as the program the update must wait for.
			string uiName = "ui-" + Guid.NewGuid().ToString("N");
			Process ui = StartSleep(uiName, 60);
			// Started without waiting; the last argument is empty.
			using (Process update = Run(false, "Portable", list, uiName, ""))
			{
				// The pause gives the first update time to take the mutex and start waiting on ui
				// before the checks run.
				Thread.Sleep(2000);
				Assert.Equal(101, Run("Portable").ExitCode); // the first one holds the mutex
				Assert.False(update.HasExited);
				Assert.Equal("old", File.ReadAllText(target));

				// Killing ui ends the wait, after which the update copies the file, deletes the
				// source and the list, and exits with 0.
				ui.Kill();
				update.WaitForExit();
				Assert.Equal(0, update.ExitCode);
			}
			Assert.Equal("new", File.ReadAllText(target));
			Assert.False(File.Exists(source));
			Assert.False(File.Exists(list));
		}

		[Fact]
		public void ElevatedRunsItsStepsOnceWithinTwoMinutes()
		{
			string source = WriteFile("new/a.txt", "new");
			string target = WriteFile("app/a.txt", "old");
			string list = WriteFile("list.txt", source + "\n" + target + "\n");
			// ui ends after one second, while service would run for a minute unless the update
			// stops it.
			Process ui = StartSleep("ui", 1);
			Process service = StartSleep("service", 60);
			WriteFile("reg/LocalMachine/system/currentcontrolset/services/melrelintest/values.xml", RegistryValues(
				"ImagePath", "\"" + Path.Combine(dir, "service") + "\" -service"));
			// LastUpdate starts at 0, and the run must rewrite it.
			WriteFile(ArgumentsKey + "/values.xml", RegistryValues("ServiceName", "MelReLinTest", "TempFile", list,
				"UIExecutablePath", Path.Combine(dir, "ui"), "IsRestartUIRequired", "True", "LastUpdate", "0"));

			Assert.Equal(0, Run("Elevated").ExitCode);
			Assert.True(ui.HasExited);
			Assert.True(service.WaitForExit(5000)); // killed by its image path
			Assert.Equal("new", File.ReadAllText(target));
			Assert.False(File.Exists(list));
			Assert.DoesNotContain("\">0<", File.ReadAllText(Path.Combine(dir, ArgumentsKey, "values.xml")));
			Assert.Contains("StopService", File.ReadAllText(Path.Combine(app, "MelreLin.Update.log")));

			// A second run right away is refused with 102, because the first run falls within the
			// two minutes.
			Assert.Equal(102, Run("Elevated").ExitCode);
		}

		[Fact]
		public void RestartsTheUIProgram()
		{
			string marker = Path.Combine(dir, "started.txt");
			// A shell script that writes a marker file stands in for the UI program; its path is
			// the only argument.
			string ui = WriteFile("app/ui.sh", "#!/bin/sh\necho started > '" + marker + "'\n");
			Process.Start("chmod", "+x " + ui).WaitForExit();

			Assert.Equal(0, Run(ui).ExitCode);
			// Polls up to 50 times at 100 ms, about five seconds, because the script may start
			// after the update has exited.
			for (int i = 0; i < 50 && !File.Exists(marker); i++)
				Thread.Sleep(100);
			Assert.True(File.Exists(marker));
		}

		private static string ConfigBlock(string root, string value, bool withLog)
		{
			return "<" + root + ">" +
				(withLog ? "<nlog xmlns='http://www.nlog-project.org/schemas/NLog.xsd'><targets><target><target fileName='" + value + ".log' /></target></targets></nlog>" : "") +
				"<SkyDrive><add Name='SkyDrive' Login='" + value + "@example.com' Password='secret' /></SkyDrive>" +
				"<FileSystem><add Name='FileSystem' RootFolder='/" + value + "' /></FileSystem>" +
				"</" + root + ">";
		}

		/// <summary>A key's values in the file format of Mono's registry.</summary>
		private static string RegistryValues(params string[] namesAndValues)
		{
			// Reads the arguments as name and value pairs; integer division drops an odd last
			// argument, so 5 arguments give 2 values. Only the values are escaped.
			var values = Enumerable.Range(0, namesAndValues.Length / 2).Select(i =>
				"<value name=\"" + namesAndValues[2 * i] + "\" type=\"string\">" + SecurityElement.Escape(namesAndValues[2 * i + 1]) + "</value>");
			return "<values>" + string.Concat(values) + "</values>";
		}

		private string WriteFile(string relativePath, string content)
		{
			string path = Path.Combine(dir, relativePath);
			// Creates any missing parent folders, so tests can write nested paths such as
			// new/a.txt.
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, content);
			return path;
		}

		/// <summary>A copy of sleep under the given name, standing in for a program the update waits for.</summary>
		private Process StartSleep(string name, int seconds)
		{
			string program = Path.Combine(dir, name);
			// Running a renamed copy gives the process the chosen name.
			File.Copy("/bin/sleep", program);
			var sleep = Process.Start(program, seconds.ToString());
			sleeps.Add(sleep);
			return sleep;
		}

		private Process Run(params string[] args)
		{
			return Run(true, args);
		}

		private Process Run(bool wait, params string[] args)
		{
			// Each argument is wrapped in double quotes, which keeps an empty argument and paths
			// that contain spaces.
			var startInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(app, "MelreLin.Update.exe") + "\" " +
				string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false };
			// Mono keeps HKLM under dir/reg, so registry reads and writes stay inside the test
			// folder.
			startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(dir, "reg");
			var process = Process.Start(startInfo);
			// When it doesn't wait, the caller gets the running process and disposes of it.
			if (wait)
				process.WaitForExit();
			return process;
		}
	}
}
