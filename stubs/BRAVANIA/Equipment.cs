// Stand-in for the platform SDK's equipment contracts (BRAVANIA.Equipment.*): the equipment
// system, I/O endpoint directory, device tree, states, events, usage counters and operation modes.
using BRAVANIA.Core.Models;

namespace BRAVANIA.Equipment.Abstractions
{
    public interface IEquipmentSystem
    {
        Task ApplySafetyViolationAsync(SafetyCheckResult violation, CancellationToken ct);
    }

    public static class EndpointKind
    {
        public const string DigitalInput = "DI";
        public const string DigitalOutput = "DO";
        public const string AnalogInput = "AI";
        public const string AnalogOutput = "AO";
    }

    public sealed record EndpointDirectoryEntry(string Key, string Name, string Kind);

    public interface IDigitalEndpoint
    {
        string Name { get; }
        string Key { get; }
        bool Read();
    }

    public interface IAnalogInputEndpoint
    {
        string Name { get; }
        string Key { get; }
        double ReadMm();
    }

    public interface IAnalogOutputEndpoint
    {
        string Name { get; }
        string Key { get; }
        double Read();
    }

    /// <summary>Looks endpoints up by key; an unknown key throws.</summary>
    public interface IEndpointDirectory
    {
        IDigitalEndpoint Di(string key);
        IDigitalEndpoint Do(string key);
        IAnalogInputEndpoint Ai(string key);
        IAnalogOutputEndpoint Ao(string key);
        IReadOnlyList<EndpointDirectoryEntry> Entries { get; }
    }
}

namespace BRAVANIA.Equipment.States
{
    public enum EquipmentState { Boot, Idle, Aborted }
}

namespace BRAVANIA.Equipment.Parts
{
    public interface IEquipmentStateMachine
    {
        BRAVANIA.Equipment.States.EquipmentState CurrentState { get; }
    }

    public interface IDevicePart
    {
        IEquipmentStateMachine StateMachine { get; }
    }

    public interface IDevicePartTree
    {
        IDevicePart Current { get; }
    }
}

namespace BRAVANIA.Equipment.Events
{
    public sealed record OfflineMonitorRuleCatalogChangedEvent;

    public sealed record EqpTopologyRebuiltEvent;
}

namespace BRAVANIA.Equipment.Maintenance
{
    public sealed record HardwareUsageCounterDefinition
    {
        public string Id { get; init; } = string.Empty;
        public string ResourcePath { get; init; } = string.Empty;
        public string ResourceName { get; init; } = string.Empty;
        public string MetricKey { get; init; } = string.Empty;
        public string MetricName { get; init; } = string.Empty;
        public long DueCount { get; init; }
        public double WarnRatio { get; init; }
        public string VariablePath { get; init; } = string.Empty;
    }

    public sealed record HardwareUsageCounterSnapshot(HardwareUsageCounterDefinition Definition, long Count);

    public interface IHardwareUsageRecorder
    {
        void Register(HardwareUsageCounterDefinition definition);
        bool TryIncrement(string resourcePath, string metricKey, long amount = 1);
        bool TryReset(string counterId);
        IReadOnlyList<HardwareUsageCounterSnapshot> GetCounters();
    }
}

namespace BRAVANIA.Equipment.Operation
{
    public enum OperationMode { Operator, Engineer }
}
