/*
 * Start, stop and restart contract for a disposable watcher.
 */
namespace MelreLin.Communication.Channels.Interfaces
{
    using System;

    internal interface IWatcherProcessor : IDisposable
    {
        void Start();

        void Stop();

        void Restart();
    }
}
