/*
 * Continuously evaluates monitor rules from the rule catalog. Each enabled ActiveSafetyInput rule
 * that has a Safety or Alarm action is bound into an evaluator, and the evaluators are split into
 * an emergency list and a main list, each ticked by its own periodic loop. Problems found while
 * validating or binding become Config alarms: one per rule, plus a critical alarm when every
 * safety rule is ineffective. The main loop re-raises these alarms each pass, and they are cleared
 * once they no longer occur. Catalog and topology change events are coalesced into reloads on a
 * single worker, which runs only between StartAsync and StopAsync and rebuilds the full rule set
 * before swapping it in.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Prism.Events;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Core.Cfg.Options;
using BRAVANIA.Core.Diagnostics;
using BRAVANIA.Core.Enums;
using BRAVANIA.Core.Events;
using BRAVANIA.Core.Models;
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Equipment.Events;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Machine.Configuration;
using BRAVANIA.Motion.Abstractions;
using BRAVANIA.Plugin.SDK.Registration;
using BRAVANIA.Safety.Abstractions;
using BRAVANIA.Variable.Abstractions;

namespace Plugin.Platform.Safety.Monitoring;

/// <summary>
/// MonitorRule 监控宿主：以主循环与急停循环持续逐帧评估所有启用的规则，
/// 支持规则热重载并发布配置问题 Alarm；条件取值统一经 <see cref="MonitorConditionReader"/>。
/// </summary>
[Singleton]
public sealed class MonitorRuleHostService : IDisposable
{
    private readonly ILogService _logger;
    private readonly IMonitorRuleCatalog _catalog;
    private readonly IAlarmSystem? _alarmService;
    private readonly IEquipmentSystem? _equipmentService;
    private readonly IDevicePartTree? _deviceTree;
    private readonly IEmergencyStopLatch? _emergencyStopLatch;
    private readonly IEventAggregator? _eventBus;
    private readonly IActiveMachineDefinition _definition;
    private readonly IMotionRuntimeService? _motionRuntime;
    private readonly IHardwareHandleTable? _hardware;
    private readonly IEndpointDirectory? _endpoints;
    private readonly MonitorConditionReader _conditionReader;
    /// <summary>
    /// Guards _started against concurrent StartAsync and StopAsync calls.
    /// </summary>
    private readonly object _lifecycleGate = new();
    /// <summary>
    /// Guards _reloadRequested and _reloadWorker, and the clearing of _started in StopAsync, so
    /// reload scheduling and stopping see one consistent state.
    /// </summary>
    private readonly object _reloadGate = new();
    /// <summary>
    /// Shared by both loops and by every rule. Failures are keyed as "loop:&lt;interval&gt;" or
    /// "rule:&lt;id&gt;", so repeats and recovery are tracked per key.
    /// </summary>
    private readonly FailureLogGate _monitorLogGate = new();
    /// <summary>
    /// Linked to the token given to StartLoops; null whenever no loops are running.
    /// </summary>
    private CancellationTokenSource? _loopCts;
    /// <summary>
    /// Created by StartAsync before the first build. Evaluators capture it, and TickPassAsync and
    /// BuildContinuousEvaluator dereference it unconditionally.
    /// </summary>
    private MonitorHostContext? _context;
    private Task? _mainLoopTask;
    private Task? _emergencyLoopTask;
    /// <summary>
    /// These lists are replaced as whole lists rather than mutated. A running loop keeps iterating
    /// the list reference it was started with.
    /// </summary>
    private List<MonitorRuleEvaluatorBase> _mainEvaluators = new();
    private List<MonitorRuleEvaluatorBase> _emergencyEvaluators = new();
    /// <summary>
    /// Config alarm ids currently raised. ApplyCfgIssues clears any id here that a new computation
    /// no longer produces.
    /// </summary>
    private HashSet<string> _activeCfgAlarmIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The requests behind those ids, raised again on every main-loop pass.
    /// </summary>
    private List<AlarmRaiseRequest> _activeCfgAlarmRequests = new();
    private IDisposable? _catalogSubscription;
    private IDisposable? _offlineImportSubscription;
    private IDisposable? _equipmentRuntimeSubscription;
    private bool _started;
    /// <summary>
    /// Set by every change event. The worker reloads again while it is set, so events arriving
    /// mid-reload trigger one more reload instead of a concurrent one.
    /// </summary>
    private bool _reloadRequested;
    private bool _disposed;
    /// <summary>
    /// Starts completed so that the first RequestReload launches a worker.
    /// </summary>
    private Task _reloadWorker = Task.CompletedTask;
    /// <summary>
    /// Cancelled by StopAsync and then replaced, so reloads after a later restart do not start out
    /// cancelled.
    /// </summary>
    private CancellationTokenSource _reloadCts = new();

    /// <summary>
    /// Holds everything one build produces, so the new set can be computed in full before the
    /// running set is torn down.
    /// </summary>
    private sealed class ReplacementGroup
    {
        public List<MonitorRuleEvaluatorBase> Main = new();
        public List<MonitorRuleEvaluatorBase> Emergency = new();
        public HashSet<string> CfgAlarmIds = new(StringComparer.OrdinalIgnoreCase);
        public List<AlarmRaiseRequest> CfgAlarmRequests = new();
    }

    /// <summary>
    /// Only the logger, catalog and definition are required. A missing alarm system means no alarms
    /// are raised, a missing device tree means no equipment-not-reset evaluator, and a missing
    /// motion runtime, handle table or endpoint directory makes hardware rules be skipped.
    /// </summary>
    public MonitorRuleHostService(
        ILogService logger,
        IMonitorRuleCatalog catalog,
        IActiveMachineDefinition definition,
        IAlarmSystem? alarmService = null,
        IEquipmentSystem? equipmentService = null,
        IDevicePartTree? deviceTree = null,
        IEmergencyStopLatch? emergencyStopLatch = null,
        IEventAggregator? eventBus = null,
        IHardwareHandleTable? hardware = null,
        IEndpointDirectory? endpoints = null,
        IVariableService? variables = null,
        IMotionRuntimeService? motionRuntime = null)
    {
        _logger = logger;
        _catalog = catalog;
        _alarmService = alarmService;
        _equipmentService = equipmentService;
        _deviceTree = deviceTree;
        _emergencyStopLatch = emergencyStopLatch;
        _eventBus = eventBus;
        _definition = definition;
        _motionRuntime = motionRuntime;
        _hardware = hardware;
        _endpoints = endpoints;
        // The variable service is only handed to the condition reader; it is not kept in a field.
        _conditionReader = new MonitorConditionReader(hardware, endpoints, variables);
    }

    /// <summary>
    /// Counts evaluators, not catalog rules, so it includes the equipment-not-reset evaluator when
    /// present. It reads 0 after the loops stop.
    /// </summary>
    public int EffectiveRuleCount => _mainEvaluators.Count + _emergencyEvaluators.Count;
    /// <summary>
    /// When set, StartLoops returns early. Evaluators are still built but are ticked only through
    /// TickOnceAsync.
    /// </summary>
    internal bool SuppressLoopsForTest { get; set; }

    public async Task StartAsync(CancellationToken ct)
    {
        lock (_lifecycleGate)
        {
            // _started is set before building, so a concurrent second call returns instead of
            // building a second set.
            if (_started) return;
            _started = true;
        }
        // The context must exist before building, because BuildEvaluators and
        // BuildContinuousEvaluator pass it into every evaluator.
        _context = new MonitorHostContext { Logger = _logger, Alarms = _alarmService, Equipment = _equipmentService, DeviceTree = _deviceTree, Latch = _emergencyStopLatch, EventBus = _eventBus };
        try { BuildAndStartLoops(ct); }
        catch
        {
            // A failed load or build leaves the host stopped, so a later StartAsync tries again.
            lock (_lifecycleGate) _started = false;
            throw;
        }
        // Subscriptions are made only after the first build succeeds, so a failed start leaves no
        // handlers. All three events feed the same coalesced reload.
        _catalogSubscription = _eventBus?.GetEvent<PubSubEvent<MonitorRuleCatalogChangedEvent>>()
            .Subscribe(_ => RequestReload());
        _offlineImportSubscription = _eventBus?.GetEvent<PubSubEvent<OfflineMonitorRuleCatalogChangedEvent>>()
            .Subscribe(_ => RequestReload());
        _equipmentRuntimeSubscription = _eventBus?.GetEvent<PubSubEvent<EqpTopologyRebuiltEvent>>()
            .Subscribe(_ => RequestReload());
        _logger.Info("Monitor rule host started");
    }

    public async Task StopAsync(CancellationToken ct)
    {
        lock (_lifecycleGate)
        {
            if (!_started) return;
            // Cleared under the reload gate too, so a RequestReload that saw the host started has
            // already set the worker that is awaited below.
            lock (_reloadGate) _started = false;
        }
        // Unsubscribing first stops new reload requests. The running worker is then cancelled and
        // awaited, so no reload can restart loops after they are stopped below.
        _catalogSubscription?.Dispose();
        _catalogSubscription = null;
        _offlineImportSubscription?.Dispose();
        _offlineImportSubscription = null;
        _equipmentRuntimeSubscription?.Dispose();
        _equipmentRuntimeSubscription = null;
        _reloadCts.Cancel();
        // ReloadWorkerAsync logs its own non-cancellation failures, so only cancellation needs
        // handling here.
        try { await _reloadWorker.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        _reloadWorker = Task.CompletedTask;
        _reloadCts.Dispose();
        _reloadCts = new CancellationTokenSource();
        await StopLoopsAndShutdownEvaluatorsAsync().ConfigureAwait(false);
        _logger.Info("Monitor rule host stopped");
    }

    /// <summary>在宿主已启动后重建规则实例，避免规则状态跨规则集复用。</summary>
    public async Task ReloadRulesAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var replacement = BuildReplacement();
        await StopLoopsAndShutdownEvaluatorsAsync().ConfigureAwait(false);
        // The new alarms are applied only after the old evaluators have shut down, and then loops
        // restart for the new set.
        InstallReplacement(replacement);
        StartLoops(ct);
        _logger.Info("Monitor rule host reloaded");
    }

    public void Dispose()
    {
        // _disposed is set first, so RequestReload ignores events that arrive during disposal.
        if (_disposed) return;
        _disposed = true;

        try
        {
            // StopAsync runs on the thread pool and is waited on for at most 5 s. On timeout it
            // carries on in the background. A failure arrives wrapped in AggregateException, hence
            // GetBaseException.
            var stopTask = Task.Run(() => StopAsync(CancellationToken.None));
            if (!stopTask.Wait(TimeSpan.FromSeconds(5)))
            {
                _logger.Warn("MonitorRule host dispose timed out waiting for StopAsync (5s), abandoning wait.");
            }
        }
        catch (Exception ex)
        {
            _logger.Warn($"MonitorRule host dispose failed: {ex.GetBaseException().Message}");
        }

        _reloadCts.Dispose();
    }

    /// <summary>
    /// Used only by the first start; later rebuilds go through ReloadRulesAsync.
    /// </summary>
    private void BuildAndStartLoops(CancellationToken ct)
    {
        InstallReplacement(BuildReplacement());
        StartLoops(ct);
    }

    private ReplacementGroup BuildReplacement()
    {
        // A null catalog is treated as empty. Loops then run only if the equipment-not-reset
        // evaluator was added or config alarms exist.
        var catalog = _catalog.Load() ?? new MonitorRuleCatalog();
        var loadIssues = new List<MonitorRuleValidationIssue>();
        // When the motion runtime or the I/O directories are not ready, rules with hardware
        // conditions are not bound at all. One hardware-runtime issue is reported instead of a
        // BindFailed per rule.
        var hardwareUnavailableReason = GetHardwareUnavailableReason(catalog);
        // When a reason exists, hardware rules are skipped during building, so they produce no
        // BindFailed issues of their own.
        var (effectiveMain, effectiveEmergency) = BuildEvaluators(catalog, loadIssues, hardwareUnavailableReason != null);
        if (hardwareUnavailableReason != null)
        {
            // Grouped later under RuleId "hardware-runtime", this becomes a single alarm with id
            // MonitorAlarmIds.ForCfg("rule.hardware-runtime").
            loadIssues.Add(new MonitorRuleValidationIssue
            {
                RuleId = "hardware-runtime",
                Code = "HardwareRuntimeUnavailable",
                Message = "硬件监控尚未启动：" + hardwareUnavailableReason
            });
        }
        // With hardware unavailable, the validator receives a null existence check instead of one
        // built from the directories.
        var (alarmIds, alarmRequests) = ComputeCfgIssues(catalog, loadIssues, effectiveMain, effectiveEmergency, hardwareUnavailableReason != null);
        return new ReplacementGroup { Main = effectiveMain, Emergency = effectiveEmergency, CfgAlarmIds = alarmIds, CfgAlarmRequests = alarmRequests };
    }

    /// <summary>
    /// New alarms are raised before stale ones are cleared.
    /// </summary>
    private void InstallReplacement(ReplacementGroup group)
    {
        _mainEvaluators = group.Main;
        _emergencyEvaluators = group.Emergency;
        ApplyCfgIssues(group.CfgAlarmIds, group.CfgAlarmRequests);
    }

    /// <summary>
    /// Loops are cancelled and awaited before any Shutdown call, so no Tick overlaps a Shutdown.
    /// Every evaluator receives the same timestamp, and a failing Shutdown is logged without
    /// stopping the rest.
    /// </summary>
    private async Task StopLoopsAndShutdownEvaluatorsAsync()
    {
        if (_loopCts != null)
        {
            _loopCts.Cancel();
            try
            {
                // The emergency task is null when there were no emergency evaluators.
                var tasks = new[] { _mainLoopTask, _emergencyLoopTask }.Where(t => t != null).Select(t => t!).ToArray();
                if (tasks.Length > 0) await Task.WhenAll(tasks).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            finally
            {
                _loopCts.Dispose(); _loopCts = null;
                _mainLoopTask = null; _emergencyLoopTask = null;
            }
        }
        var now = DateTime.Now;
        foreach (var evaluator in _mainEvaluators.Concat(_emergencyEvaluators))
        {
            try { evaluator.Shutdown(now); }
            catch (Exception ex) when (ex is not OperationCanceledException) { _logger.Warn($"[MonitorRuleHost] 规则收尾失败 rule={evaluator.Rule.Id}: {ex.Message}"); }
        }
        // Emptied lists make EffectiveRuleCount 0 until the next InstallReplacement.
        _mainEvaluators = new List<MonitorRuleEvaluatorBase>();
        _emergencyEvaluators = new List<MonitorRuleEvaluatorBase>();
    }

    private void StartLoops(CancellationToken ct)
    {
        if (SuppressLoopsForTest) return;
        // With neither evaluators nor config alarms, no loop starts at all. With config alarms but
        // no evaluators, the main loop still runs so it can re-raise them.
        if (EffectiveRuleCount == 0 && _activeCfgAlarmRequests.Count == 0) return;
        var safety = _definition.Capture().GetSection<SafetySettings>("Safety");
        // Clamped, with defaults when unset. For example, MonitorIntervalMs 30 gives 100, and an
        // absent Safety section gives 500. The emergency interval 10 gives 20, and an absent value
        // gives 50.
        var intervalMs = Math.Max(100, safety?.MonitorIntervalMs ?? 500);
        var emergencyIntervalMs = Math.Max(20, safety?.EmergencyStopMonitorIntervalMs ?? 50);
        _loopCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = _loopCts.Token;
        // The main loop is started whenever this point is reached, because it is the loop that
        // re-raises config alarms. Both loops receive the list reference that is current now.
        _mainLoopTask = Task.Run(() => MonitorLoopAsync(_mainEvaluators, intervalMs, reassertCfgAlarms: true, token), token);
        if (_emergencyEvaluators.Count > 0)
            _emergencyLoopTask = Task.Run(() => MonitorLoopAsync(_emergencyEvaluators, emergencyIntervalMs, reassertCfgAlarms: false, token), token);
        _logger.Info(
            $"Monitor rule host loops started, rules={EffectiveRuleCount.ToString(System.Globalization.CultureInfo.InvariantCulture)}, " +
            $"emergencyRules={_emergencyEvaluators.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)}, " +
            $"intervalMs={intervalMs.ToString(System.Globalization.CultureInfo.InvariantCulture)}, " +
            $"emergencyIntervalMs={emergencyIntervalMs.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
    }

    /// <summary>
    /// The delay follows each pass, so the period equals the pass time plus intervalMs. After a
    /// failure the loop logs through the gate, waits one interval and retries. Cancellation during
    /// a pass or a delay exits.
    /// </summary>
    private async Task MonitorLoopAsync(IReadOnlyList<MonitorRuleEvaluatorBase> evaluators, int intervalMs, bool reassertCfgAlarms, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await TickPassAsync(evaluators, ct).ConfigureAwait(false);
                if (reassertCfgAlarms)
                {
                    ReassertCfgAlarms();  // 配置问题 alarm 每轮重新 Raise
                }
                await Task.Delay(intervalMs, ct).ConfigureAwait(false);
                // Checked only after a full pass and delay succeed, so a loop that had been
                // failing reports recovery once.
                if (_monitorLogGate.Recovered(out var suppressed, $"loop:{intervalMs}"))
                {
                    _logger.Info($"Monitor rule loop recovered (intervalMs={intervalMs})" +
                        (suppressed > 0 ? $", suppressed {suppressed} repeated logs" : string.Empty));
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                if (_monitorLogGate.ShouldLog(ex.Message, $"loop:{intervalMs}"))
                {
                    _logger.Warn($"Monitor rule loop failed: {ex.Message}");
                }
                try { await Task.Delay(intervalMs, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>
    /// Rules are ticked one after another in list order, all with the same pass timestamp. A
    /// throwing rule is logged and the next rule still runs. Cancellation is rethrown to end the
    /// pass.
    /// </summary>
    internal async Task TickPassAsync(IReadOnlyList<MonitorRuleEvaluatorBase> evaluators, CancellationToken ct)
    {
        _context!.ResetLatchPromptIfLatchInactive();  // 急停消退后允许下一次急停事件重新弹窗
        var now = DateTime.Now;
        foreach (var evaluator in evaluators)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                await evaluator.TickAsync(now, ct).ConfigureAwait(false);
                if (_monitorLogGate.Recovered(out var suppressed, "rule:" + evaluator.Rule.Id))
                {
                    _logger.Info($"[MonitorRuleHost] 规则判定已恢复 rule={evaluator.Rule.Id}" +
                        (suppressed > 0 ? $"（其间抑制 {suppressed} 条重复日志）" : string.Empty));
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                if (_monitorLogGate.ShouldLog(ex.Message, "rule:" + evaluator.Rule.Id))
                {
                    _logger.Warn($"[MonitorRuleHost] 规则判定失败 rule={evaluator.Rule.Id}: {ex.Message}");
                }
            }
        }
    }

    /// <summary>
    /// Ticks the emergency list and then the main list once each, on the caller's thread with no
    /// delay. It pairs with SuppressLoopsForTest.
    /// </summary>
    internal async Task TickOnceAsync(CancellationToken ct)
    {
        await TickPassAsync(_emergencyEvaluators, ct).ConfigureAwait(false);
        await TickPassAsync(_mainEvaluators, ct).ConfigureAwait(false);
    }

    internal IReadOnlyList<MonitorRuleEvaluatorBase> EmergencyEvaluators => _emergencyEvaluators;
    internal IReadOnlyList<MonitorRuleEvaluatorBase> MainEvaluators => _mainEvaluators;

    /// <summary>
    /// Disabled rules, rules with other enforcements, rules with no action, and rules whose
    /// conditions are null or empty are all skipped without an issue. Only exceptions thrown while
    /// binding become BindFailed issues.
    /// </summary>
    private (List<MonitorRuleEvaluatorBase> Main, List<MonitorRuleEvaluatorBase> Emergency) BuildEvaluators(
        MonitorRuleCatalog catalog, List<MonitorRuleValidationIssue> loadIssues, bool skipHardwareRules)
    {
        var mainEvaluators = new List<MonitorRuleEvaluatorBase>();
        var emergencyEvaluators = new List<MonitorRuleEvaluatorBase>();
        foreach (var rule in catalog.Rules ?? new List<MonitorRule>())
        {
            if (rule == null || !rule.Enabled || rule.Enforcement != MonitorEnforcement.ActiveSafetyInput)
            {
                continue;
            }
            if (rule.Safety == null && rule.Alarm == null)
            {
                continue;  // 无处置动作 → 该规则在本宿主中不生效
            }
            if (skipHardwareRules && HasHardwareCondition(rule))
            {
                continue;
            }
            MonitorRuleEvaluatorBase? built;
            try { built = BuildContinuousEvaluator(rule); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // 硬件资源不存在/能力不匹配 → 绑定失败, 交由 Config 问题 Alarm 暴露
                loadIssues.Add(new MonitorRuleValidationIssue { RuleId = rule.Id, Code = "BindFailed", Message = "硬件/资源绑定失败: " + ex.Message });
                continue;
            }
            if (built == null)
            {
                continue;
            }
            if (built.IsEmergency)
            {
                // 急停类规则单独组成高优先级评估轮——任一普通规则的长 I/O 都不能挤掉急停
                emergencyEvaluators.Add(built);
            }
            else
            {
                mainEvaluators.Add(built);
            }
        }
        // Added regardless of the catalog, so it appears even when the catalog has no rules.
        if (_deviceTree != null)
        {
            // 设备树存在时追加设备未复位评估器
            mainEvaluators.Add(new EquipmentNotResetEvaluator(_context!));
        }
        return (mainEvaluators, emergencyEvaluators);
    }

    /// <summary>硬件运行边界未满足时返回原因；返回 null 表示硬件监控可尝试绑定。</summary>
    private string? GetHardwareUnavailableReason(MonitorRuleCatalog catalog)
    {
        // Only enabled ActiveSafetyInput rules with a hardware condition require the hardware
        // runtime. With none, no reason is returned even when motion is absent.
        var hasHardwareRule = (catalog.Rules ?? new List<MonitorRule>()).Any(rule =>
            rule != null && rule.Enabled && rule.Enforcement == MonitorEnforcement.ActiveSafetyInput && HasHardwareCondition(rule));
        if (!hasHardwareRule)
        {
            return null;
        }

        if (_motionRuntime is null)
        {
            return "安全监控未启动：运动控制未就绪，无法读取轴和 IO。";
        }

        if (!_motionRuntime.IsInitialized)
        {
            // A whitespace-only error is treated as no error and gives the not-yet-initialized
            // message.
            var error = _motionRuntime.InitializationError?.Trim();
            return string.IsNullOrEmpty(error)
                ? "安全监控未启动：运动控制尚未初始化。"
                : "安全监控未启动：运动控制初始化失败（" + error + "）。";
        }

        if (_hardware is null || _endpoints is null)
        {
            return "安全监控未启动：轴和 IO 目录未就绪。";
        }
        return null;
    }

    /// <summary>
    /// Null conditions compare as null == true, which is false.
    /// </summary>
    private static bool HasHardwareCondition(MonitorRule rule) =>
        rule.Conditions?.Any(condition => condition != null && condition.Kind == MonitorConditionKind.Hardware) == true;

    /// <summary>
    /// Each condition is bound once at build time, and a bind exception propagates to
    /// BuildEvaluators. The closure captures readers, hasSafety and matchMode, so catalog edits
    /// take effect only through a rebuild.
    /// </summary>
    private MonitorRuleEvaluatorBase? BuildContinuousEvaluator(MonitorRule rule)
    {
        if (rule.Conditions == null || rule.Conditions.Count == 0) return null;
        // 每条 term 经 shared reader 绑定一次, 之后的每轮读取该 term 当前值并按 MatchMode 组合
        var readers = new List<Func<ConditionOutcome>>(rule.Conditions.Count);
        foreach (var condition in rule.Conditions)
        {
            readers.Add(_conditionReader.Bind(condition));
        }
        var hasSafety = rule.Safety != null;  // 持续监控器在 Safety 动作下必须 fail-safe
        var matchMode = rule.MatchMode;
        var alarmMessage = string.IsNullOrWhiteSpace(rule.Name)
            ? "监控规则触发: " + rule.Id
            : "监控规则触发: " + rule.Name;
        return new BinaryRuleEvaluator(rule, _context!, () =>
        {
            // 带出每条 term 的当前值文本
            var triggers = new List<bool>(readers.Count);
            var texts = new List<string>(readers.Count);
            foreach (var read in readers)
            {
                // The first unavailable term ends the reading, and later terms are not read in
                // that round.
                var outcome = read();
                if (!outcome.Available)
                {
                    return hasSafety
                        ? TriggerReading.FailSafe(outcome.Failure ?? "条件取值失败，按 fail-safe 原则阻断")
                        : TriggerReading.Skip();  // 无 Safety 仅告警：本轮跳过
                }
                triggers.Add(outcome.Triggered);
                texts.Add(outcome.Text);
            }
            // For example, terms reading true with text "a" and false with text "b" are combined
            // by matchMode, and the text becomes "a | b".
            return TriggerReading.Of(MonitorConditionEvaluator.Combine(matchMode, triggers), string.Join(" | ", texts));
        }, alarmMessage);
    }

    /// <summary>
    /// Only Error-severity issues become alarms, but every issue is logged at error level. Issues
    /// are grouped by RuleId ignoring case, and an empty id becomes "(unnamed)". For example, a
    /// BindFailed issue for "R1" and a validator issue for "r1" yield one alarm with both messages
    /// joined by "；" and both codes in "codes".
    /// </summary>
    private (HashSet<string> AlarmIds, List<AlarmRaiseRequest> AlarmRequests) ComputeCfgIssues(
        MonitorRuleCatalog catalog, List<MonitorRuleValidationIssue> loadIssues,
        List<MonitorRuleEvaluatorBase> mainEvaluators, List<MonitorRuleEvaluatorBase> emergencyEvaluators, bool suppressHardwareExistenceCheck = false)
    {
        var hardwareExists = suppressHardwareExistenceCheck ? null : BuildHardwareExistsCheck();
        var issues = new List<MonitorRuleValidationIssue>(MonitorRuleCatalogValidator.Validate(catalog, hardwareExists));
        issues.AddRange(loadIssues);
        var alarmIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var alarmRequests = new List<AlarmRaiseRequest>();
        // 每条坏规则：独立配置问题 Alarm（按规则 ID 标识故障位置，支持多坏规则并举）
        foreach (var group in issues.Where(i => i.Severity == MonitorRuleValidationSeverity.Error)
                     .GroupBy(i => string.IsNullOrEmpty(i.RuleId) ? "(unnamed)" : i.RuleId, StringComparer.OrdinalIgnoreCase))
        {
            var alarmId = MonitorAlarmIds.ForCfg("rule." + group.Key);
            alarmIds.Add(alarmId);
            alarmRequests.Add(new AlarmRaiseRequest
            {
                AlarmId = alarmId,
                Category = "Config",
                Level = AlarmLevel.ActionRequired,
                Source = new AlarmSource(MonitorHostContext.HostPluginId, "MonitorRuleConfig", group.Key),
                Message = new AlarmMessage("MONITOR_RULE_INEFFECTIVE",
                    "监控规则 " + group.Key + " 未生效: " + string.Join("；", group.Select(i => i.Message))),
                Payload = new Dictionary<string, object>
                {
                    ["ruleId"] = group.Key,
                    ["codes"] = string.Join(",", group.Select(i => i.Code))
                }
            });
        }
        // 引擎级 fail-safe：配置了规则但全部未生效 → 安全监控实质未运行，升级为引擎级告警
        var configuredCount = (catalog.Rules ?? new List<MonitorRule>()).Count(r => r != null && r.Enabled && r.Safety != null && r.Enforcement == MonitorEnforcement.ActiveSafetyInput);
        var effectiveCount = mainEvaluators.Concat(emergencyEvaluators).Count(e => e.Rule.Safety != null);
        if (configuredCount > 0 && effectiveCount == 0)
        {
            var engineAlarmId = MonitorAlarmIds.ForCfg("monitor-rules");
            alarmIds.Add(engineAlarmId);
            alarmRequests.Add(new AlarmRaiseRequest
            {
                AlarmId = engineAlarmId,
                Category = "Config",
                Level = AlarmLevel.Critical,
                Source = new AlarmSource(MonitorHostContext.HostPluginId, "MonitorRuleConfig", "monitor-rules"),
                Message = new AlarmMessage("MONITOR_RULES_ALL_INEFFECTIVE", $"安全监控规则 {configuredCount} 条全部未生效，安全监控未启动，请立即检查配置")
            });
        }
        foreach (var issue in issues)
        {
            _logger.Error($"[MonitorRuleHost] 配置问题 rule={issue.RuleId} code={issue.Code}: {issue.Message}");
        }
        return (alarmIds, alarmRequests);
    }

    private void ApplyCfgIssues(HashSet<string> newAlarmIds, List<AlarmRaiseRequest> newAlarmRequests)
    {
        // Every current request is raised, including those already active. The comparison with the
        // previous ids ignores case through the new set's comparer.
        if (_alarmService != null)
        {
            foreach (var request in newAlarmRequests)
            {
                _alarmService.Raise(request);
            }
            foreach (var oldId in _activeCfgAlarmIds.Where(id => !newAlarmIds.Contains(id)))
            {
                _alarmService.Clear(oldId, new AlarmOperationContext { Reason = "ConfigFixed", Time = DateTime.Now });
            }
        }
        // The state is recorded even without an alarm system, so the next comparison still starts
        // from the latest set.
        _activeCfgAlarmIds = newAlarmIds;
        _activeCfgAlarmRequests = newAlarmRequests;
    }

    /// <summary>每轮反复 Raise 当前的配置问题 Alarm。</summary>
    private void ReassertCfgAlarms()
    {
        // The field is read once, and ApplyCfgIssues swaps in a new list instead of editing this
        // one, so the iteration below sees a single consistent list.
        var requests = _activeCfgAlarmRequests;
        if (_alarmService == null || requests.Count == 0)
        {
            return;
        }
        foreach (var request in requests)
        {
            _alarmService.Raise(request);
        }
    }

    /// <summary>
    /// Returns null only when both directories are missing. Axis resources and endpoint entries are
    /// captured once here, so hardware changes are seen only by a later build.
    /// </summary>
    private Func<string, bool>? BuildHardwareExistsCheck()
    {
        if (_hardware == null && _endpoints == null) return null;
        var resources = Wpf.ViewModels.MonitorHardwareOptions.Snapshot(_hardware);
        var endpointEntries = _endpoints?.Entries ?? Array.Empty<EndpointDirectoryEntry>();
        return text =>
        {
            // Null is treated as empty. A resource key must match an endpoint entry on both key
            // and kind name, ignoring case. Any other text must parse as an axis reference present
            // in the snapshot.
            var raw = (text ?? string.Empty).Trim();
            if (MonitorRuleCatalogValidator.TryParseResourceKey(raw, out var kind, out var key))
            {
                return endpointEntries.Any(entry =>
                    string.Equals(entry.Key, key, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(entry.Kind.ToString(), kind, StringComparison.OrdinalIgnoreCase));
            }
            return MonitorRuleCatalogValidator.TryParseAxisRef(raw, out var axisRef) && resources.Contains(axisRef);
        };
    }

    private void RequestReload()
    {
        lock (_reloadGate)
        {
            // Events before start, after stop or after dispose are dropped.
            if (!_started || _disposed) return;
            _reloadRequested = true;
            // A burst of events sets the flag repeatedly but launches at most one worker while the
            // previous one is still running.
            if (_reloadWorker.IsCompleted)
                _reloadWorker = Task.Run(ReloadWorkerAsync);
        }
    }

    /// <summary>
    /// The flag is cleared before each reload, so events arriving during it cause another pass. The
    /// worker exits when it finds the flag clear under the gate. A failed reload is logged and the
    /// flag is checked again, while cancellation from StopAsync ends the worker.
    /// </summary>
    private async Task ReloadWorkerAsync()
    {
        while (true)
        {
            lock (_reloadGate)
            {
                if (!_reloadRequested) break;
                _reloadRequested = false;
            }
            try { await ReloadRulesAsync(_reloadCts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { _logger.Error("[MonitorRuleHost] 热重载失败: " + ex.Message, ex); }
        }
    }
}
