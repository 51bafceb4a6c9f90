/*
 * Keeps a list of communication channels and, while active, listens on each channel that can
 * listen on its own thread-pool worker. Each worker calls Listen in a loop until it returns null
 * and raises OnMessage once for every string received. The Active setter starts and stops this.
 * The processing counter and the signal event let Stop wait for the workers that are still
 * running. A channel registered while active starts listening at once; otherwise it waits for the
 * next activation.
 */
using System.Collections.Generic;
using System.Threading;
using Context.Interfaces.Communication;

namespace MelreLin.Communication
{
    internal class CommunicationManager : ICommunicationManager
    {
        public CommunicationManager()
        {
            channels = new List<ICommunicationChannel>();
            signal = new ManualResetEvent(false);
            stopped = true;
        }

        /// <summary>
        /// Called only from the Active setter. Queues one worker for each channel whose CanListen
        /// is true.
        /// </summary>
        private void Start()
        {
            foreach (var channel in channels)
            {
                if (!channel.CanListen) continue;
                ListenChannel(channel);
            }
        }

        private void Stop()
        {
            foreach (var channel in channels)
            {
                if (!channel.CanListen) continue;
                channel.StopListen();
            }

            // Waits only if workers are in flight. The last worker to finish sets the signal, and
            // the wait is capped at StopIntervalInSeconds, so Stop returns after 30 seconds even
            // if a Listen call never returns null.
            if (processing > 0)
                signal.WaitOne(System.TimeSpan.FromSeconds(StopIntervalInSeconds), false);
        }

        public bool Active
        {
            get { return started; }
            set 
            { 
                if (value)
                {
                    if (!started)
                    {
                        // Cleared before Start so that freshly queued workers don't exit at their
                        // first check.
                        stopped = false;
                        Start();
                        started = true;
                    }
                }
                else if (!stopped)
                {
                    started = false;
                    // Set before Stop so the queued listeners that have not yet run exit at once.
                    stopped = true;
                    Stop();
                }
            }
        }



        public void RegisterChannel(ICommunicationChannel channel)
        {
            channels.Add(channel);
            // While inactive the channel is only stored.
            if (!started || !channel.CanListen) return;
            ListenChannel(channel);
        }

        public void UnregisterChannel(ICommunicationChannel channel)
        {
            if (channel.CanListen) channel.StopListen();
            channels.Remove(channel);
        }

        public ICommunicationChannel[] ListCommunicationChannels()
        {
            // Returns a copy, so callers cannot change the registered list through it.
            return channels.ToArray();
        }

        public ICommunicationChannel GetChannel(string channelId)
        {
            foreach (var channel in channels)
            {
                // The ID match is exact and case-sensitive, and the first match wins.
                if (channel.ID != channelId) continue;
                return channel;
            }
            return null;
        }


        public event MessageEventHandler OnMessage;
        private void PerformOnMessage(ICommunicationChannel channel, string address)
        {
            // The delegate is copied so that a handler removed between the null check and the call
            // cannot cause a null invocation.
            MessageEventHandler handler = OnMessage;
            if (handler != null)
                handler(channel, address);
        }


        private void ListenChannel(ICommunicationChannel channel)
        {
            // The counter is raised and the signal reset before queueing, so Stop counts the
            // worker as pending even before it runs.
            Interlocked.Increment(ref processing);
            signal.Reset();
            ThreadPool.QueueUserWorkItem(DoListenChannel, channel);
        }

        private void DoListenChannel(object state)
        {
            try
            {
                // A worker that starts after Active was set false returns at once; the finally
                // block still decrements the counter.
                if (stopped) return;
                var channel = (ICommunicationChannel)state;
                string[] received;
                // Each non-null batch is delivered string by string, with the channel as the
                // sender.
                while ((received = channel.Listen()) != null)
                {
                    foreach (var message in received)
                        PerformOnMessage(channel, message);
                }
            }
            finally
            {
                // Only the worker that brings the count to zero sets the signal. With three in
                // flight the count goes 2, 1, 0, and only the third worker sets it.
                if (Interlocked.Decrement(ref processing) == 0)
                    signal.Set();
            }
        }




        private const int StopIntervalInSeconds = 30;
        private readonly List<ICommunicationChannel> channels;
        private readonly ManualResetEvent signal;
        private int processing;
        private bool started;
        private bool stopped;
    }
}
