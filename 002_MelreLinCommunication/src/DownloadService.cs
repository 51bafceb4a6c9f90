/*
 * Downloads files over HTTP on thread-pool workers, running at most one download per source path
 * at a time, with retries and an optional MD5 check. Download records the path and a
 * ManualResetEvent in sources, then queues ProcessDownload. ProcessDownload repeats
 * AttemptDownload with growing pauses. AttemptDownload streams the response into the target file
 * and reports each stage through the caller's callback. The started flag, set by Start and cleared
 * by Stop, is checked throughout, so Stop makes running loops end. Stop then waits up to 30
 * seconds on the recorded events. Requests made before Start are ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using Context.Interfaces.AutoUpdate;
using Context.Interfaces.Logging;
using Context.Interfaces.Services;

namespace MelreLin.Communication
{
    internal class DownloadService : IDownloadService
    {
        private const string DownloadRetryCount = "DownloadRetryCount";

        public DownloadService(IContext context)
        {
            cookies = new CookieContainer();
            sources = new Dictionary<string, ManualResetEvent>();
            lockSources = new object();
            this.context = context;
            logger = (ILogService)context.GetService(typeof(ILogService));
            // Convert.ToInt32 returns 0 for a null context value, which means a single attempt. A
            // non-numeric string throws here.
            retryCount = Convert.ToInt32(context[DownloadRetryCount]);
        }

        public void Download(string sourcePath, FileInfo targetFile, long sourceSize, byte[] md5Hash, DownloadStatusCallback statusCallback)
        {
            // This check is made without the lock and repeated under it, because Stop may run in
            // between. A request for a path already in flight returns without calling the
            // callback.
            if (started != 1) return;
            ManualResetEvent finished;
            lock (lockSources)
            {
                if (started == 0) return;
                if (sources.ContainsKey(sourcePath)) return;
                finished = new ManualResetEvent(false);
                sources.Add(sourcePath, finished);
            }
            var info = new DownloadFileInfo();
            info.SourcePath = sourcePath;
            info.TargetFile = targetFile;
            info.SourceSize = sourceSize;
            info.MD5Hash = md5Hash;
            info.Callback = statusCallback;
            ThreadPool.QueueUserWorkItem(ProcessDownload, info);
        }

        private void ProcessDownload(object state)
        {
            // get source
            var info = (DownloadFileInfo)state;
            ManualResetEvent finished;
            lock (lockSources)
            {
                // If Stop cleared sources before this worker ran, the entry is gone and the worker
                // returns without any callback.
                if (!sources.TryGetValue(info.SourcePath, out finished))
                    return;
                if (started == 0)
                {
                    finished.Set();
                    return;
                }
            }
            // process download
            try
            {
                // Allows retryCount + 1 attempts. The pauses between attempts are 10 s, 40 s, 160
                // s, 640 s, then capped at 1000 s. For example, retryCount 2 allows three attempts
                // with pauses of 10 s and 40 s.
                int remaining = retryCount + 1;
                bool firstAttempt = true;
                int sleepTime = 10000;
                while (started == 1)
                {
                    if (remaining <= 0) break;
                    remaining--;
                    // No pause follows the final attempt, because remaining is already 0.
                    if (AttemptDownload(info, firstAttempt) || remaining <= 0) break;
                    firstAttempt = false;
                    Thread.Sleep(sleepTime);
                    sleepTime *= 4;
                    if (sleepTime > 1000000)
                        sleepTime = 1000000;
                }
            }
            finally
            {
                // The event is set before the entry is removed so that Stop's WaitAll sees it. The
                // entry is removed only if it still holds this event, because Stop may have
                // cleared sources and a new Download for the same path may have added its own
                // event.
                finished.Set();
                lock (lockSources)
                {
                    ManualResetEvent current;
                    if (sources.TryGetValue(info.SourcePath, out current) && current == finished)
                        sources.Remove(info.SourcePath);
                }
            }
        }

        private bool AttemptDownload(DownloadFileInfo info, bool firstAttempt)
        {
            var status = new DownloadRequestStatus();
            status.SourcePath = info.SourcePath;
            status.TargetFile = info.TargetFile;
            status.SourceSize = info.SourceSize;
            
            try
            {
                // get request
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(info.SourcePath);
                request.CookieContainer = cookies;

                if (firstAttempt)
                    Callback(info, status, DownloadStatus.Begin);
                else
                    Callback(info, status, DownloadStatus.Retry);
            
                // try to delete existing file
                if (info.TargetFile.Exists && started == 1)
                    info.TargetFile.Delete();

                // get response
                bool downloadSuccess = false;
                using (var response = request.GetResponse())
                {
                    using (var httpStream = response.GetResponseStream())
                    {
                        // If the service was stopped while the response was arriving, the attempt
                        // returns false without a callback, and the retry loop then ends.
                        if (started != 1) return false;
                        using (var localStream = info.TargetFile.Create())
                        {
                            // handle download, verify md5
                            if (DownloadFromStream(info, httpStream, localStream, status))
                                downloadSuccess = true;
                        }
                        
                        // The hash is checked after the local stream is disposed, so the whole
                        // file is written and closed before it is read back.
                        if (downloadSuccess && info.MD5Hash != null)
                        {
                            if (!VerifyMd5Hash(info.TargetFile, info.MD5Hash))
                            {
                                Callback(info, status, DownloadStatus.VerifyFailed);
                                return false;
                            }
                        }
                    }
                }

                // downloadSuccess is false only when DownloadFromStream stopped early; in that
                // case Stop follows the Abort it already reported.
                if (downloadSuccess)
                    Callback(info, status, DownloadStatus.Complete);
                else
                    Callback(info, status, DownloadStatus.Stop);

                return downloadSuccess;
            }
            catch (Exception e)
            {
                status.Exception = e;
                Callback(info, status, DownloadStatus.Fail);
                logger.Log(LogLevel.Error, context, "Error in AttemptDownload: {0}:{1}, StackTrace: {2}", e.GetType().Name, e.Message, e.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Compares the computed digest byte by byte; a digest of a different length fails.
        /// </summary>
        private bool VerifyMd5Hash(FileInfo fi, byte[] md5hash)
        {
            using (var hash = MD5.Create())
            using (var stream = fi.OpenRead())
            {
                var bytes = hash.ComputeHash(stream);
                if (bytes == null || bytes.Length != md5hash.Length) return false;
                for (int i = 0; i < bytes.Length; i++)
                {
                    if (bytes[i] != md5hash[i]) return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Reports Progress once, then Next after each chunk of up to BufferSize bytes. If every
        /// read fills the buffer, a 150,000-byte body gives Next at 65,536, 131,072 and 150,000. A
        /// read of 0 means the end of the stream.
        /// </summary>
        private bool DownloadFromStream(DownloadFileInfo info, Stream source, Stream target, DownloadRequestStatus status)
        {
            Callback(info, status, DownloadStatus.Progress);
            byte[] buffer = new byte[BufferSize];
            int totalRead = 0;
            while (started == 1)
            {
                int read = source.Read(buffer, 0, BufferSize);
                totalRead += read;
                if (read == 0)
                {
                    target.Flush();
                    return true;
                }
                target.Write(buffer, 0, read);
                
                status.SourceProgress = totalRead;
                Callback(info, status, DownloadStatus.Next);
            }
            Callback(info, status, DownloadStatus.Abort);
            return false;
        }

        /// <summary>
        /// Logs and discards exceptions from the handler so that they do not end the download
        /// attempt.
        /// </summary>
        private void Callback(DownloadFileInfo info, DownloadRequestStatus status, DownloadStatus downloadStatus)
        {
            try
            {
                status.Status = downloadStatus;
                if (info.Callback != null)
                    info.Callback(status);
            } 
            catch (Exception e)
            {
                logger.Log(LogLevel.Error, context, "Error in Callback: {0}:{1}, StackTrace: {2}", e.GetType().Name, e.Message, e.StackTrace);
            }
        }

        #region IDownloadService

        private const int BufferSize = 65536;
        private readonly CookieContainer cookies;
        private readonly Dictionary<string, ManualResetEvent> sources;
        private readonly object lockSources;
        private readonly IContext context;
        private readonly ILogService logger;
        private readonly int retryCount;
        private int started;

        public CookieContainer CookieContainer
        {
            get { return cookies; }
        }

        /// <summary>
        /// Interlocked makes the new value visible to the worker threads that poll the flag.
        /// </summary>
        public void Start()
        {
            Interlocked.Exchange(ref started, 1);
        }

        /// <summary>
        /// Clears the flag first so the loops exit, then takes and clears every pending event under
        /// the lock. It waits up to 30 seconds for all of them and logs an error if that wait times
        /// out.
        /// </summary>
        public void Stop()
        {
            Interlocked.Exchange(ref started, 0);

            WaitHandle[] handles = null;
            lock (lockSources)
            {
                if (sources.Count == 0) return;
                var list = new List<WaitHandle>();
                foreach (var h in sources.Values)
                {
                    if (h != null)
                        list.Add(h);
                }
                sources.Clear();
                handles = list.ToArray();
            }
            if (handles == null || handles.Length <= 0) return;
            if (WaitHandle.WaitAll(handles, TimeSpan.FromSeconds(30)))
                return;

            logger.Log(LogLevel.Error, context, "Can't Stop the DownloadService");
        }

        #endregion
    }
}
