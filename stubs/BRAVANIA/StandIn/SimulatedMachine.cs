// Stand-in for the machine the host drives (not rebuilt): axes with positions, DI/DO/AI/AO
// endpoints with values, a motion runtime, an axis coordinator that counts emergency stops, an
// equipment system that records the safety violations applied, and a device tree whose state can be set.
using System.Collections.Concurrent;
using System.IO;
using BRAVANIA.Core.Models;
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Equipment.States;
using BRAVANIA.Motion.Abstractions;
using BRAVANIA.Motion.Contracts;

namespace BRAVANIA.StandIn;

public sealed class SimulatedMachine : IHardwareHandleTable, IEndpointDirectory, IMotionRuntimeService,
    IMotionAxisCoordinator, IEquipmentSystem, IDevicePartTree, IDevicePart, IEquipmentStateMachine
{
    private readonly Dictionary<string, Axis> _axes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Endpoint> _endpoints = new(StringComparer.OrdinalIgnoreCase);

    public bool IsInitialized { get; set; } = true;
    public string? InitializationError { get; set; }
    public EquipmentState CurrentState { get; set; } = EquipmentState.Idle;
    public int EmergencyStops { get; private set; }
    public ConcurrentQueue<SafetyCheckResult> AppliedViolations { get; } = new();

    public Axis AddAxis(string key, string name, double positionMm = 0)
        => _axes[key] = new Axis(key, name, 0, _axes.Count) { PositionMm = positionMm };

    /// <summary>Adds an endpoint of kind DI, DO, AI or AO (<see cref="EndpointKind"/>).</summary>
    public Endpoint AddEndpoint(string kind, string key, string name, object value)
        => _endpoints[key] = new Endpoint(key, name, kind, _endpoints.Count(e => e.Value.Kind == kind)) { Value = value };

    public Endpoint GetEndpoint(string key) => _endpoints[key];

    // Hardware handle table
    public IAxisHandle GetAxis(string key) => _axes.TryGetValue(key, out var axis) ? axis : throw new KeyNotFoundException($"Axis not found: {key}");
    public IReadOnlyList<IAxisHandle> Axes => _axes.Values.ToArray();
    public IReadOnlyList<IHardwareHandle> DigitalInputs => Handles(EndpointKind.DigitalInput);
    public IReadOnlyList<IHardwareHandle> DigitalOutputs => Handles(EndpointKind.DigitalOutput);
    public IReadOnlyList<IHardwareHandle> AnalogInputs => Handles(EndpointKind.AnalogInput);
    public IReadOnlyList<IHardwareHandle> AnalogOutputs => Handles(EndpointKind.AnalogOutput);

    // Endpoint directory
    public IDigitalEndpoint Di(string key) => Find(EndpointKind.DigitalInput, key);
    public IDigitalEndpoint Do(string key) => Find(EndpointKind.DigitalOutput, key);
    public IAnalogInputEndpoint Ai(string key) => Find(EndpointKind.AnalogInput, key);
    public IAnalogOutputEndpoint Ao(string key) => Find(EndpointKind.AnalogOutput, key);
    public IReadOnlyList<EndpointDirectoryEntry> Entries => _endpoints.Values.Select(e => new EndpointDirectoryEntry(e.Key, e.Name, e.Kind)).ToArray();

    // Coordinator, equipment system and device tree
    public Task EmergencyStopAsync()
    {
        EmergencyStops++;
        return Task.CompletedTask;
    }

    public Task ApplySafetyViolationAsync(SafetyCheckResult violation, CancellationToken ct)
    {
        AppliedViolations.Enqueue(violation);
        return Task.CompletedTask;
    }

    public IDevicePart Current => this;
    public IEquipmentStateMachine StateMachine => this;

    private IReadOnlyList<IHardwareHandle> Handles(string kind) => _endpoints.Values.Where(e => e.Kind == kind).ToArray();

    private Endpoint Find(string kind, string key)
        => _endpoints.TryGetValue(key, out var endpoint) && endpoint.Kind == kind
            ? endpoint
            : throw new KeyNotFoundException($"{kind} endpoint not found: {key}");

    public sealed record Axis(string Key, string Name, int CardId, int LocalIndex) : IAxisHandle
    {
        public double PositionMm { get; set; }
    }

    /// <summary>An I/O point; reading fails while <see cref="Fault"/> is set.</summary>
    public sealed record Endpoint(string Key, string Name, string Kind, int LocalIndex)
        : IHardwareHandle, IDigitalEndpoint, IAnalogInputEndpoint, IAnalogOutputEndpoint
    {
        public object Value { get; set; } = false;
        public string? Fault { get; set; }
        public int CardId => 0;

        public bool Read() => Convert.ToBoolean(Checked());
        public double ReadMm() => Convert.ToDouble(Checked());
        double IAnalogOutputEndpoint.Read() => Convert.ToDouble(Checked());

        private object Checked() => Fault is null ? Value : throw new IOException(Fault);
    }
}
