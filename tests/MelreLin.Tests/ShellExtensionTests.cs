/*
 * Checks that ConfigDataModel reads the root folder and drive letter from the FileSystem channel's
 * add element and the login and password from the SkyDrive channel's add element of a service
 * config file. The file is written to a temporary path and deleted in finally.
 */
using System.IO;
using MelreLin.ShellExtension.Model;
using Xunit;

namespace MelreLin.Tests
{
	public class ShellExtensionTests
	{
		[Fact]
		public void ReadsRootFolderDriveLetterAndLoginFromCurrentServiceConfig()
		{
			var file = Path.GetTempFileName();
			// The root folder is never created; only its path is compared.
			var root = Path.Combine(Path.GetTempPath(), "melrelin-root");
			File.WriteAllText(file, "<configuration><Context>" +
				"<SkyDrive><add Name='SkyDrive' Login='user@example.com' Password='secret' /></SkyDrive>" +
				"<FileSystem><add Name='FileSystem' RootFolder='" + root + "' DriveLetter='S' /></FileSystem>" +
				"</Context></configuration>");
			try
			{
				var model = new ConfigDataModel(file);
				Assert.Equal(root, model.RootFolder);
				Assert.Equal("S", model.DriveLetter);
				Assert.Equal("user@example.com", model.Username);
				Assert.Equal("secret", model.Password);
			}
			finally
			{
				File.Delete(file);
			}
		}
	}
}
