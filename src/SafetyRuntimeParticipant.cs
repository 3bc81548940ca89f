/*
 * Ties the Safety plugin's background services to the host's runtime lifecycle. Initialization
 * claims the "Safety/" variable prefix for this participant's id. Start brings up the rule host,
 * disk-space variables, monitor host and maintenance hours in that order. Stop halts the two
 * synchronous providers first, then the monitor host, and the rule host last.
 */
using BRAVANIA.Plugin.SDK;
using Plugin.Platform.Safety.Monitoring;
using Plugin.Platform.Safety.Services;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Variable.Abstractions;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.Platform.Safety;

/// <summary>
/// Host participant for Plugin.Platform.Safety — registers the "Safety/" prefix with the
/// <see cref="IVariableEditor"/> and starts/stops the <see cref="SafetyRuleHostService"/> /
/// <see cref="DiskSpaceVariableProvider"/> / <see cref="MonitorRuleHostService"/> /
/// <see cref="MaintenanceHoursProvider"/> with the participant lifecycle.
/// </summary>
internal sealed class SafetyRuntimeParticipant : IBravaniaRuntimeParticipant
{
    private readonly IEnumerable<IVariableEditor> _variableEditors;
    private readonly SafetyRuleHostService _gateHost;
    private readonly DiskSpaceVariableProvider _diskSpaceVariables;
    private readonly MonitorRuleHostService _monitorHost;
    private readonly MaintenanceHoursProvider _maintenanceHours;
    private readonly ILogService _logger;

    public SafetyRuntimeParticipant(
        IEnumerable<IVariableEditor> variableEditors,
        SafetyRuleHostService gateHost,
        DiskSpaceVariableProvider diskSpaceVariables,
        MonitorRuleHostService monitorHost,
        MaintenanceHoursProvider maintenanceHours,
        ILogService logger)
    {
        _variableEditors = variableEditors;
        _gateHost = gateHost;
        _diskSpaceVariables = diskSpaceVariables;
        _monitorHost = monitorHost;
        _maintenanceHours = maintenanceHours;
        _logger = logger;
        // Descriptor.Id is passed to RegisterPrefix in InitializeAsync, so the descriptor is built
        // here before any lifecycle call.
        Descriptor = new(
            "Plugin.Platform.Safety",
            "安全服务",
            RuntimeCriticality.Critical,
            ["Plugin.Platform.Storage"]);
    }

    public RuntimeParticipantDescriptor Descriptor { get; }

    public Task InitializeAsync(CancellationToken ct)
    {
        // Only the first registered editor receives the prefix. With none, FirstOrDefault returns
        // null, the ?. skips the call, and the success message is still logged.
        _variableEditors.FirstOrDefault()?.RegisterPrefix("Safety/", Descriptor.Id);
        _logger.Info("安全服务初始化完成");
        return Task.CompletedTask;
    }

    public async Task StartAsync(CancellationToken ct)
    {
        // Each step is awaited in turn, so a service starts only after the previous one has; an
        // exception from one leaves the later services unstarted.
        await _gateHost.StartAsync(ct).ConfigureAwait(false);
        _diskSpaceVariables.Start();
        await _monitorHost.StartAsync(ct).ConfigureAwait(false);
        _maintenanceHours.Start();
        _logger.Info("安全服务已启动");
    }

    public Task OnApplicationReadyAsync(CancellationToken ct) => Task.CompletedTask;

    public async Task StopAsync(CancellationToken ct)
    {
        // With sequential steps and no exception handling, a failure in one Stop leaves the
        // services after it running.
        _diskSpaceVariables.Stop();
        _maintenanceHours.Stop();
        await _monitorHost.StopAsync(ct).ConfigureAwait(false);
        await _gateHost.StopAsync(ct).ConfigureAwait(false);
        _logger.Info("安全服务已停止");
    }
}
