using System.Threading.Tasks;
using System;
using System.Security.Principal;
using Proxy.Mono.Utility;
using Proxy.Mono.Utility.EvvorioLog;

namespace Proxy.Mono.Host.EvvorioTerminalFrontendLib
{
    internal interface ITerminalImpersonation : IDisposable
    {
        ITerminalImpersonation Clone(bool elevated = false);
        /// <summary>
        /// Taking Func&lt;Task&gt; instead of Task lets the implementation start the work itself,
        /// rather than receiving work already running.
        /// </summary>
        Task RunImpersonatedAsync(Func<Task> func);
        Task<T> RunImpersonatedAsync<T>(Func<Task<T>> func);
        bool IsElevated { get; }
        void TryToElevate();
        string UserName { get; }
        string UserHome { get; } // When we kill user things user depend on don't function and we ahve to check this several times to be able to close.
        string UserShell { get; }
    }
}
