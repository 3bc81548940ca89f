// Stand-in for the platform SDK's safety contracts (BRAVANIA.Safety.Abstractions, .Events).
namespace BRAVANIA.Safety.Abstractions
{
    public interface IEmergencyStopLatch
    {
        bool IsActive { get; }
        void Activate();
        void Reset();
    }

    public interface IEmergencyStopActuator
    {
        Task ExecuteAsync(CancellationToken cancellationToken = default);
    }
}

namespace BRAVANIA.Safety.Events
{
    public sealed record EmergencyStopReleasedWhileLatchedEvent(string Source, string Message);
}
