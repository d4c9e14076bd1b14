/*
 * Tracks a mode shared across threads: 0 at start, 1 after Require, 2 after Complete, read with
 * Volatile.
 */
using System.Threading;

namespace DraviLin.Bridge.Services
{
    internal sealed class HybridEdgePreActivationRecoveryState
    {
        private int _mode;

        internal bool IsRecoveryOnly => Volatile.Read(ref _mode) != 0;

        internal bool IsCompleted => Volatile.Read(ref _mode) == 2;

        /// <summary>
        /// CompareExchange sets 1 only from 0, so calling this after Complete leaves the mode at 2.
        /// </summary>
        internal void Require() => Interlocked.CompareExchange(ref _mode, 1, 0);

        internal void Complete() => Interlocked.Exchange(ref _mode, 2);
    }
}
