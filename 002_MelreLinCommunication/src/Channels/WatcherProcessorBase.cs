/*
 * Skeleton for a watcher whose subclasses supply OnStart and OnStop. The constructor starts it,
 * Dispose stops it, and Start, Stop and Restart run the hooks while holding a lock on the
 * instance.
 */
namespace MelreLin.Communication.Channels
{
    using System;
    using MelreLin.Communication.Channels.Interfaces;

    /// <summary>
    /// Базовый класс для обертки структуры синхронизации.
    /// </summary>
    internal abstract class WatcherProcessorBase : IWatcherProcessor
    {
        #region Constructors and Destructors

        /// <summary>
        /// OnStart runs from the base constructor, before any derived constructor body, so it must
        /// not rely on fields set there.
        /// </summary>
        protected WatcherProcessorBase()
        {
            this.OnStart();
        }

        #endregion

        #region Implemented Interfaces

        #region IDisposable

        /// <summary>
        /// Действия по освобождению памяти.
        /// </summary>
        public virtual void Dispose()
        {
            this.OnStop();
        }

        #endregion

        #region IWatcherProcessor

        public virtual void Start()
        {
            lock (this)
            {
                this.OnStart();
            }
        }

        public virtual void Stop()
        {
            lock (this)
            {
                this.OnStop();
            }
        }

        /// <summary>
        /// Stop and start run under one lock, so no other Start or Stop call can come between them.
        /// </summary>
        public virtual void Restart()
        {
            lock (this)
            {
                this.OnStop();
                this.OnStart();
            }
        }

        #endregion

        #endregion

        #region Methods

        protected abstract void OnStart();

        protected abstract void OnStop();

        #endregion

    }
}
