// Stand-in for the platform SDK's motion contracts (BRAVANIA.Motion.*): hardware handles, the
// motion runtime and the axis coordinator.
namespace BRAVANIA.Motion.Abstractions
{
    public interface IHardwareHandle
    {
        string Key { get; }
        string Name { get; }
        int CardId { get; }
        int LocalIndex { get; }
    }

    public interface IHardwareHandleTable
    {
        /// <summary>An unknown key throws.</summary>
        BRAVANIA.Motion.Contracts.IAxisHandle GetAxis(string key);
        IReadOnlyList<BRAVANIA.Motion.Contracts.IAxisHandle> Axes { get; }
        IReadOnlyList<IHardwareHandle> DigitalInputs { get; }
        IReadOnlyList<IHardwareHandle> DigitalOutputs { get; }
        IReadOnlyList<IHardwareHandle> AnalogInputs { get; }
        IReadOnlyList<IHardwareHandle> AnalogOutputs { get; }
    }

    public interface IMotionRuntimeService
    {
        bool IsInitialized { get; }
        string? InitializationError { get; }
    }

    public interface IMotionAxisCoordinator
    {
        Task EmergencyStopAsync();
    }
}

namespace BRAVANIA.Motion.Contracts
{
    public interface IAxisHandle : BRAVANIA.Motion.Abstractions.IHardwareHandle
    {
        double PositionMm { get; }
    }
}
