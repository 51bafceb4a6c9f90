/*
 * Logs on with a stored user name and password and makes the current thread act as that account
 * until Dispose is called. Impersonate does the logon, duplicates the token, starts impersonation
 * and keeps the resulting context in a single field. Dispose undoes that context and clears the
 * field. Callers pair each Impersonate with a Dispose through using blocks, since Impersonate
 * returns this object itself.
 */
using System;
using System.Security.Principal;
using System.Runtime.InteropServices;
using MelreLin.Communication.Interfaces;

namespace MelreLin.Communication.Channels.FileSystem.Security
{
	class ImpersonationContext : IImpersonationContext, IDisposable
	{
		private readonly string username;
		private readonly string domain;
		private readonly string password;
		private WindowsImpersonationContext impersonationContext;

		public ImpersonationContext(string username, string password)
		{
			var parts = username.Split('\\', '/');
			if (parts.Length == 2)
			{
				domain = parts[0];
				this.username = parts[1];
			}
			else
			{
				domain = String.Empty;
				this.username = username;
			}
			this.password = password;
		}

		private static class NativeMethods
		{
			public const Int32 LOGON32_LOGON_INTERACTIVE = 2;
			public const Int32 LOGON32_LOGON_NETWORK = 3;
			public const Int32 LOGON32_LOGON_BATCH = 4;
			public const Int32 LOGON32_LOGON_SERVICE = 5;
			public const Int32 LOGON32_LOGON_UNLOCK = 7;
			public const Int32 LOGON32_LOGON_NETWORK_CLEARTEXT = 8;
			public const Int32 LOGON32_LOGON_NEW_CREDENTIALS = 9;
			public const Int32 LOGON32_PROVIDER_DEFAULT = 0;
			public const Int32 LOGON32_PROVIDER_WINNT35 = 1;
			public const Int32 LOGON32_PROVIDER_WINNT40 = 2;
			public const Int32 LOGON32_PROVIDER_WINNT50 = 3;

			[DllImport("advapi32.dll", SetLastError = true)]
			public static extern int LogonUser(
				String lpszUsername,
				String lpszDomain,
				String lpszPassword,
				Int32 dwLogonType,
				Int32 dwLogonProvider,
				ref IntPtr phToken
				);

			[DllImport("advapi32.dll", SetLastError = true)]
			public static extern bool RevertToSelf();

			[DllImport("kernel32.dll", SetLastError = true)]
			public static extern int CloseHandle(IntPtr hObject);

			[DllImport("advapi32.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
			public static extern int LogonUserA(
				String lpszUsername,
				String lpszDomain,
				String lpszPassword,
				Int32 dwLogonType,
				Int32 dwLogonProvider,
				ref IntPtr phToken
				);

			[DllImport("advapi32.dll", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true)]
			public static extern int DuplicateToken(
				IntPtr ExistingTokenHandle,
				int ImpersonationLevel,
				ref IntPtr DuplicateTokenHandle
			);
		}

		public IDisposable Impersonate()
		{
			WindowsIdentity win = null;
			var newId = new IntPtr(0);
			var dupId = new IntPtr(0);
			// Both calls return non-zero on success. If either fails, no identity is applied, the
			// caller keeps running as itself, and Dispose has nothing to undo.
			if (NativeMethods.LogonUserA(username, domain, password, NativeMethods.LOGON32_LOGON_NEW_CREDENTIALS, NativeMethods.LOGON32_PROVIDER_WINNT50, ref newId) != 0 &&
				NativeMethods.DuplicateToken(newId, 2, ref dupId) != 0)
			{
				win = new WindowsIdentity(dupId);
				impersonationContext = win.Impersonate();
			}

			// Each handle that was filled in is closed here, whether or not the logon and
			// duplication succeeded.
			if (!dupId.Equals(IntPtr.Zero))
				NativeMethods.CloseHandle(dupId);

			if (!newId.Equals(IntPtr.Zero))
				NativeMethods.CloseHandle(newId);

			return this;
		}

		#region IDisposable Members

		public void Dispose()
		{
			if (impersonationContext != null)
			{
				impersonationContext.Undo();
				impersonationContext = null;
			}
		}
		#endregion
	}
}
