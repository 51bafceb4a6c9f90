using System;
using System.IO;
using System.Xml;

namespace MelreLin.ShellExtension.Model
{
	class ConfigDataModel
	{
		private readonly string serviceConfigFileName;

		private string username;
		private string password;

		private string rootFolder;
		private string driveLetter;

		public ConfigDataModel(string serviceConfigFileName)
		{
			this.serviceConfigFileName = serviceConfigFileName;
		}

		/// <summary>
		/// Each getter re-reads the file when it exists, so a value assigned through a setter is
		/// overwritten on the next read.
		/// </summary>
		internal string RootFolder
		{
			get
			{
				ReadConfigFile();
				return rootFolder;
			}
			set { rootFolder = value; }
		}

		internal string DriveLetter
		{
			get
			{
				ReadConfigFile();
				return driveLetter;
			}
			set
			{
				// Only assigned values are trimmed; a drive letter read from the file keeps its
				// whitespace.
				if (value != null)
					value = value.Trim();
				driveLetter = value;
			}

		}

		internal string Username
		{
			get
			{
				ReadConfigFile();
				return username;
			}
			set { username = value; }
		}

		internal string Password
		{
			get
			{
				ReadConfigFile();
				return password;
			}
			set { password = value; }
		}

		internal void ReadConfigFile()
		{
			// Without the file, every field keeps its last assigned or read value.
			if (!File.Exists(serviceConfigFileName))
			{
				return;
			}

			var doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.Load(serviceConfigFileName);
			// Credentials are cleared first, so a file lacking the SkyDrive entry or attribute
			// yields null; rootFolder is never cleared.
			username = null;
			password = null;
			var skyDriveNodes = doc.SelectNodes("configuration/Context/SkyDrive/add");

			if (skyDriveNodes.Count > 0)
			{
				// Only the first matching add element counts.
				var settings = skyDriveNodes[0];

				var login = settings.Attributes["Login"];
				if (login != null)
					username = login.Value;

				var pass = settings.Attributes["Password"];
				if (pass != null)
					password = pass.Value;

			}

			var fileSystemNodes = doc.SelectNodes("configuration/Context/FileSystem/add");
			if (fileSystemNodes.Count > 0)
			{
				var settings = fileSystemNodes[0];
				var root = settings.Attributes["RootFolder"];
				if (root != null)
				{
					rootFolder = root.Value;
					if (!string.IsNullOrEmpty(rootFolder))
					{
						try
						{
							var di = new DirectoryInfo(rootFolder);
							// A relative path becomes absolute against the current directory; if
							// the path is invalid, the exception is swallowed and the raw value
							// stays.
							rootFolder = di.FullName;
						}
						catch
						{
						}
					}
				}

				var drive = settings.Attributes["DriveLetter"];
				// An entry without DriveLetter yields an empty string.
				driveLetter = "";
				if (drive != null)
					driveLetter = drive.Value;

			}

		}
	}
}
