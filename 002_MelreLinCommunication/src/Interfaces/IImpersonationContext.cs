/*
 * Declares Impersonate, which returns an IDisposable for the caller to dispose when done.
 */
using System;

namespace MelreLin.Communication.Interfaces {
    internal interface IImpersonationContext
    {
        IDisposable Impersonate();
    }
}
