namespace MelreLin.Communication.Net
{
	/// <summary>
	/// The FilesConfig={...}; object of the OneDrive home page.
	/// </summary>
	internal class FilesConfig
	{
		public string canary;
		public string appId;
	}
}
