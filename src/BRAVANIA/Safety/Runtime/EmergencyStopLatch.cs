/*
 * Keeps an active flag as 0 or 1, changed with atomic exchanges and read with a volatile read.
 */
using System.Threading;
using BRAVANIA.Safety.Abstractions;

namespace BRAVANIA.Safety.Runtime;

public sealed class EmergencyStopLatch : IEmergencyStopLatch
{
    private int _active; // 0/1

    public bool IsActive => Volatile.Read(ref _active) != 0;

    public void Activate()
        => Interlocked.Exchange(ref _active, 1);

    public void Reset()
        => Interlocked.Exchange(ref _active, 0);
}
