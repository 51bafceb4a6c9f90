using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace MelreLin.Communication.UI.Forms
{
    /// <summary>
    /// Asks for the OneDrive account and password, tests them with the Connect program and saves
    /// them to the service config when they work.
    /// </summary>
    internal class LoginForm : BaseDialog
    {
        private const string ConnectProgram = "MelreLin.Communication.Connect.exe";

        private readonly Module module;

        internal readonly TextBox uiTxtAccount = new TextBox();
        internal readonly TextBox uiTxtPassword = new TextBox();
        internal readonly Label uiLblMessage = new Label();

        public LoginForm(Module module)
        {
            this.module = module;

            this.Text = "Sign in to OneDrive";
            this.ClientSize = new Size(312, 176);
            AddField("OneDrive account (e-mail):", this.uiTxtAccount, 12);
            AddField("Password:", this.uiTxtPassword, 58);
            this.uiTxtPassword.UseSystemPasswordChar = true;
            this.uiTxtAccount.Text = module.Config.Username;
            this.uiLblMessage.SetBounds(12, 104, 288, 34);
            this.uiLblMessage.ForeColor = Color.Firebrick;
            this.Controls.Add(this.uiLblMessage);

            // The dialog closes only after a sign-in that worked.
            this.uiBtnOK.Text = "Sign in";
            this.uiBtnOK.DialogResult = DialogResult.None;
            this.uiBtnOK.Click += (sender, e) =>
            {
                if (SignIn())
                    this.DialogResult = DialogResult.OK;
            };
        }

        private void AddField(string caption, TextBox box, int top)
        {
            var label = new Label { Text = caption, AutoSize = true, Location = new Point(12, top) };
            box.SetBounds(12, top + 18, 288, 20);
            this.Controls.Add(label);
            this.Controls.Add(box);
        }

        /// <summary>
        /// Tests the account and password; saves them when Connect exits with 0, otherwise tells
        /// the user why in the dialog.
        /// </summary>
        internal bool SignIn()
        {
            var account = this.uiTxtAccount.Text.Trim();
            var password = this.uiTxtPassword.Text;
            if (account.Length == 0 || password.Length == 0)
            {
                this.uiLblMessage.Text = "Enter the account and the password.";
                return false;
            }

            this.uiLblMessage.Text = "Signing in...";
            this.Cursor = Cursors.WaitCursor;
            this.Refresh();
            int exitCode = RunConnect(account, password);
            this.Cursor = Cursors.Default;

            if (exitCode != 0)
            {
                this.uiLblMessage.Text = GetConnectMessage(exitCode);
                return false;
            }

            var config = this.module.Config;
            config.Username = account;
            config.Password = password;
            config.SaveConfigFile(true, true);
            return true;
        }

        /// <summary>
        /// Runs Connect with its arguments: account, password, log file, state, app password,
        /// proxy host:port, proxy user and proxy password.
        /// </summary>
        private int RunConnect(string account, string password)
        {
            var config = this.module.Config;
            var args = new[]
            {
                account, password, FileUtils.GetAbsolutePath(config.LogFile), "", "",
                config.ProxyAddressHostAndPort, config.ProxyUsername, config.ProxyPassword
            };
            var commandLine = String.Join(" ", Array.ConvertAll(args, Quote));

            var info = new ProcessStartInfo(Path.Combine(FileUtils.EntryDirectory, ConnectProgram), commandLine);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            using (var process = Process.Start(info))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Quotes one argument so that the program's argument parser gives it back unchanged:
        /// backslashes are doubled only before a quote or the closing quote.
        /// </summary>
        private static string Quote(string arg)
        {
            arg = Regex.Replace(arg ?? "", @"(\\*)""", @"$1$1\""");
            return "\"" + Regex.Replace(arg, @"(\\+)$", "$1$1") + "\"";
        }

        /// <summary>
        /// What Connect's exit code tells the user. Unix keeps only the low byte of an exit code
        /// (401 arrives as 145), so the codes are compared by it.
        /// </summary>
        internal static string GetConnectMessage(int exitCode)
        {
            switch (exitCode & 0xFF)
            {
                case 401 & 0xFF:
                    return "The account or the password is not correct.";
                case 407 & 0xFF:
                    return "The proxy server needs a valid proxy user name and password.";
                case 3001 & 0xFF:
                    return "The account uses two-step verification: sign in with an app password.";
                default:
                    return String.Format("Can't connect to OneDrive (error {0}). Check the Internet connection and the proxy.", exitCode);
            }
        }
    }
}
