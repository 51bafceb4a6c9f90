/*
 * Runs an HTTP server with one accept thread and a fixed number of worker threads. The accept
 * thread starts asynchronous accepts, and the completion callback queues each request context and
 * sets whready. Workers take contexts from the queue under queueLock and raise ProcessRequest.
 * whstop ends the accept loop and the workers. The accept thread is created in the constructor,
 * and a Thread can start only once, so an instance can be started only once.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.Remoting;
using System.Threading;

namespace MelreLin.Communication.Hosting
{
    internal class HttpServer : IDisposable
    {
        public HttpServer(int maxThreads)
        {
            workers = new Thread[maxThreads];
            queue = new Queue<HttpListenerContext>();
            queueLock = new object();
            whstop = new ManualResetEvent(false);
            whready = new ManualResetEvent(false);
            listenerThread = new Thread(HandleRequests);
        }

        /// <summary>
        /// Registers a prefix for every host name first. If that throws HttpListenerException, it
        /// falls back to localhost only.
        /// </summary>
        public void Start(int port)
        {
            try
            {
                listener = new HttpListener();
                listener.Prefixes.Add(String.Format("http://+:{0}/", port));
                listener.Start();
            }
            catch (HttpListenerException)
            {
                listener = new HttpListener();
                listener.Prefixes.Add(String.Format("http://localhost:{0}/", port));
                listener.Start();
            }
            listenerThread.Start();
            for (int t = 0; t < workers.Length; ++t)
            {
                workers[t] = new Thread(Worker);
                workers[t].Start();
            }
            started = true;
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Joins the accept thread with no time limit and each worker for up to 30 seconds, then
        /// stops the listener.
        /// </summary>
        public void Stop()
        {
            if (!started) return;
            whstop.Set();
            listenerThread.Join();
            foreach (Thread worker in workers)
                worker.Join(TimeSpan.FromSeconds(30));

            if (listener != null && listener.IsListening)
            {
                listener.Stop();
                listener = null;
            }
        }






        public event Action<HttpListenerContext> ProcessRequest;

        private void HandleRequests()
        {
            var current = listener;
            while (current != null && current.IsListening)
            {
                IAsyncResult ar = current.BeginGetContext(ContextReady, null);
                // Waits for either stop or this accept to finish; the callback has already queued
                // the context before the next accept begins.
                if (WaitHandle.WaitAny(new WaitHandle[] { whstop, ar.AsyncWaitHandle }) == 0)
                    return;
            }
        }

        /// <summary>
        /// Runs on a thread-pool I/O thread. Any exception, including one from EndGetContext after
        /// the listener is stopped, is discarded.
        /// </summary>
        private void ContextReady(IAsyncResult ar)
        {
            try
            {
                lock (queueLock)
                {
                    if (listener != null)
                        queue.Enqueue(listener.EndGetContext(ar));
                    // Set even when nothing was queued. Workers then find the queue empty and
                    // reset the event.
                    whready.Set();
                }
            } catch {}
        }

        void Worker()
        {
            // WaitAny returns the lowest signalled index. While requests remain, whready stays set
            // and wins over whstop, so queued requests are handled before the workers exit.
            WaitHandle[] wait = new[] { whready, whstop };
            while (WaitHandle.WaitAny(wait) == 0)
            {
                HttpListenerContext context;
                lock (queueLock)
                {
                    if (queue.Count > 0)
                        context = queue.Dequeue();
                    else
                    {
                        // Reset under the lock so that it cannot undo a Set from an enqueue
                        // running at the same moment.
                        whready.Reset();
                        continue;
                    }
                }

                try
                {
                    // Exceptions from the handler, including the NullReferenceException raised
                    // when nothing is subscribed, go to standard error, and the worker continues.
                    ProcessRequest(context);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                }
            }
        }

        private HttpListener listener;
        private readonly Thread listenerThread;
        private readonly Thread[] workers;
        private readonly ManualResetEvent whstop;
        private readonly ManualResetEvent whready;
        private Queue<HttpListenerContext> queue;
        private object queueLock;
        private bool started;
    }
}
