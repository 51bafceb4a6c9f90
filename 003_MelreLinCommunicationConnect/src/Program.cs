/*
 * Connects a SkyDrive account from the command line and reports the outcome as the process exit
 * code. Arguments are read by position: account, password, then an optional log file, user state,
 * app password, proxy address, proxy user name and proxy password. A default web proxy is
 * installed first, then SkyDriveClient.Connect runs inside a using block. Exit codes are 0 on
 * success, 400 for too few arguments, 401 or 407 from an HTTP status, 3001 or 401 when the
 * exception message contains those digits, 1 for other web errors and 2 for anything else. Error
 * lines and the client's own log lines go through WriteLog.
 */
using System;
using System.IO;
using System.Net;
using Context.Interfaces.Logging;
using MelreLin.Communication.SkyDrive.Client;

namespace MelreLin.Communication.Connect
{
  internal class Program
  {
    /// <summary>
    /// Taken from the third argument and read by WriteLog, so LogError and LocalLog share it; null
    /// or empty turns all logging off.
    /// </summary>
    private static string logFileName;

    private static int Main(string[] args)
    {
      try
      {
        // Account name and password are required. Arguments after them are positional, so the log
        // file must be given to pass a proxy.
        if (args == null || args.Length < 2)
        {
          Console.WriteLine("This program is used internally by melreLin. It should not be executed directly.");
          return 400; // Bad request
        }

        string accountName = args[0];
        string password = args[1];

        if (args.Length > 2)
        {
          logFileName = args[2];
        }

        string userState = null;
        if (args.Length > 3)
        {
          userState = args[3];
        }

        string appPassword = null;
        if (args.Length > 4)
        {
          appPassword = args[4];
        }

        String proxyAddress = "";
        if (args.Length > 5)
        {
          proxyAddress = args[5];
        }

        String proxyUserName = "";
        if (args.Length > 6)
        {
          proxyUserName = args[6];
        }

        String proxyPassword = "";
        if (args.Length > 7)
        {
          proxyPassword = args[7];
        }

        // Proxy configuration
        var webProxy = new WebProxy();

        if (!String.IsNullOrEmpty(proxyAddress))
        {
          try
          {
            webProxy.Address = new Uri("http://" + proxyAddress + "/");
            if (!String.IsNullOrEmpty(proxyUserName))
            {
              // Credentials are attached only when a user name is given; the proxy password may
              // stay empty.
              webProxy.Credentials = new NetworkCredential(proxyUserName, proxyPassword);
            }
          }
          catch (Exception ex)
          {
            LogError(String.Format("Wrong URI for proxy address settings: {0}, Exception: {1}:{2}, StackTrace: {3}", proxyAddress, ex.GetType().Name, ex.Message, ex.StackTrace));
          }
        }

        // Proxy settings has to be set before SkyDriveClient was initialized
        WebRequest.DefaultWebProxy = webProxy;

        using (var client = new SkyDriveClient())
        {
          client.Log = new LocalLog();
          client.Connect(accountName, password, userState, appPassword);
        }

        return 0; // Success
      }
      catch (WebException ex)
      {
        LogError(String.Format("Error in MelreLin.Communication.Connect: {0}:{1}, StackTrace: {2}", ex.GetType().Name, ex.Message, ex.StackTrace));

        // The cast yields null when the failure carried no HTTP response, and such errors return
        // 1.
        var exceptionResponse = ex.Response as HttpWebResponse;

        if (exceptionResponse != null)
        {
          // Authentication error
          if (exceptionResponse.StatusCode == HttpStatusCode.Unauthorized)
          {
            return 401; // Unauthorized
          }

          // Proxy error
          if (exceptionResponse.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
          {
            return 407; // Proxy Authentication Required
          }
        }

        return 1;
      }
      catch (Exception ex)
      {
        LogError(String.Format("Error in MelreLin.Communication.Connect: {0}:{1}, StackTrace: {2}", ex.GetType().Name, ex.Message, ex.StackTrace));

        // The message text is searched, so "3001" anywhere in it matches. This check runs before
        // the 401 check, so a message containing both returns 3001.
        if (ex.Message.Contains("3001"))
        {
          return 3001;
        }
        if (ex.Message.Contains("401"))
        {
          return 401;
        }

        return 2;
      }
    }

    private static void LogError(String message)
    {
      WriteLog("Error: " + message);
    }
    
    private static void WriteLog(String message)
    {
      if (String.IsNullOrEmpty(logFileName))
      {
        return;
      }

      try
      {
        // Any write failure is swallowed, so logging can never change the exit code.
        File.AppendAllText(logFileName, message + Environment.NewLine);
      }
      catch { }
    }

    #region LocalLog
    /// <summary>
    /// Passes the client's log calls to WriteLog; each convenience method calls Log with a fixed
    /// level.
    /// </summary>
    private class LocalLog : ILog
    {
      public LocalLog()
      {
      }

      public void Log(LogLevel level, string message, params object[] args)
      {
        // Formatting runs only when arguments are present, so a message with literal braces and no
        // arguments is written unchanged.
        if (args != null && args.Length > 0)
        {
          message = String.Format(message, args);
        }

        // Debug lines get no prefix; other levels are prefixed, as in "Warning: text".
        if (level == LogLevel.Debug)
        {
          WriteLog(message);
        }
        else
        {
          WriteLog(level.ToString() + ": " + message);
        }
      }

      public void LogDebug(string message, params object[] args)
      {
        Log(LogLevel.Debug, message, args);
      }

      public void LogInfo(string message, params object[] args)
      {
        Log(LogLevel.Info, message, args);
      }

      public void LogWarning(string message, params object[] args)
      {
        Log(LogLevel.Warning, message, args);
      }

      public void LogError(string message, params object[] args)
      {
        Log(LogLevel.Error, message, args);
      }
    }
    #endregion
  }
}
