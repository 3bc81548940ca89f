/*
 * Owns the lifecycle of each injected ISafetyRule. StartAsync starts each one, registers it with
 * the safety system, then subscribes to the two catalog change events. Each event calls
 * RequestReload, which sets a flag under _reloadGate and starts a background worker if none runs.
 * The worker calls ReloadRulesAsync, restarting each loaded rule, until no new request arrived
 * meanwhile. StopAsync closes the gate, cancels and awaits the worker, then unregisters, stops and
 * disposes the loaded rules; Dispose runs it with a five-second wait.
 */
using System;
using System.Collections.Generic;
using BRAVANIA.Core.Abstractions;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BRAVANIA.Plugin.SDK.Registration;
using Prism.Events;
using BRAVANIA.Core.Events;
using BRAVANIA.Equipment.Events;

namespace Plugin.Platform.Safety.Services;

[Singleton]
public sealed class SafetyRuleHostService : IDisposable
{
    private readonly ILogService _logger;
    private readonly ISafetySystem _safetyService;
    private readonly IReadOnlyList<ISafetyRule> _rules;
    private readonly IEventAggregator? _eventBus;
    private IDisposable? _catalogSubscription;
    private IDisposable? _offlineImportSubscription;
    /// <summary>
    /// Rules whose StartAsync succeeded; only these are reloaded, unregistered and disposed, and a
    /// rule whose start threw never joins them.
    /// </summary>
    private readonly List<ISafetyRule> _loadedRules = new();
    // One catalog save can emit several import events; serialize replacement
    // so an older rule set cannot be registered after a newer one.
    private readonly object _reloadGate = new();
    private Task _reloadWorker = Task.CompletedTask;
    private CancellationTokenSource _reloadCts = new();
    /// <summary>
    /// Set by RequestReload and cleared by the worker, both under _reloadGate; any requests
    /// arriving during one reload pass cause exactly one further pass.
    /// </summary>
    private bool _reloadRequested;
    /// <summary>
    /// Guarded by _reloadGate so RequestReload and StopAsync agree on whether a new worker may
    /// start.
    /// </summary>
    private bool _started;
    private bool _disposed;

    public SafetyRuleHostService(
        ILogService logger,
        ISafetySystem safetyService,
        IEnumerable<ISafetyRule> rules,
        IEventAggregator? eventBus = null)
    {
        _logger = logger;
        _safetyService = safetyService;
        _rules = rules.ToList();
        _eventBus = eventBus;
    }

    public async Task StartAsync(CancellationToken ct)
    {
        foreach (var rule in _rules)
        {
            try
            {
                await rule.StartAsync(ct).ConfigureAwait(false);
                // Added before RegisterRule, so a rule that started but failed to register is
                // still stopped and disposed later.
                _loadedRules.Add(rule);
                _safetyService.RegisterRule(rule);
                _logger.Info("SafetyRule registered: " + rule.RuleId);
            }
            catch (Exception ex)
            {
                _logger.Warn("SafetyRule register failed: " + rule.RuleId + ", " + ex.Message);
            }
        }

        // Rebind after every committed catalog save. Imports replace the same
        // BRAVANIA.json catalog file, so both events can identify the same write.
        lock (_reloadGate) _started = true;
        // Without an event aggregator both subscriptions stay null and rules reload only through
        // direct ReloadRulesAsync calls.
        _catalogSubscription = _eventBus?.GetEvent<PubSubEvent<MonitorRuleCatalogChangedEvent>>()
            .Subscribe(_ => RequestReload());
        _offlineImportSubscription = _eventBus?.GetEvent<PubSubEvent<OfflineMonitorRuleCatalogChangedEvent>>()
            .Subscribe(_ => RequestReload());

        _logger.Info("SafetyRule gate host started, rules count: " + _loadedRules.Count);
    }

    public async Task StopAsync(CancellationToken ct)
    {
        // Cleared under the reload gate, so a RequestReload that saw the host started has already
        // set the worker that is awaited below, and none starts after it.
        lock (_reloadGate) _started = false;
        _catalogSubscription?.Dispose();
        _catalogSubscription = null;
        _offlineImportSubscription?.Dispose();
        _offlineImportSubscription = null;

        // Wait until an in-flight replacement reaches a safe point; otherwise
        // it can register a rule after its unregistration loop has finished.
        _reloadCts.Cancel();
        try
        {
            await _reloadWorker.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        // A cancelled worker is already completing (not yet observed). Replacing it
        // avoids Dispose sleeping the full reload delay while holding _reloadGate.
        _reloadWorker = Task.CompletedTask;
        _reloadCts.Dispose();
        _reloadCts = new CancellationTokenSource();

        // Unregistering before StopAsync stops the safety system from selecting the rule before it
        // is stopped; a failing step skips that rule's remaining steps, not the other rules.
        foreach (var rule in _loadedRules)
        {
            try
            {
                _safetyService.UnregisterRule(rule.RuleId);
                await rule.StopAsync(ct).ConfigureAwait(false);
                rule.Dispose();
            }
            catch (Exception ex)
            {
                _logger.Warn("SafetyRule dispose failed: " + rule.RuleId + ", " + ex.Message);
            }
        }
        _loadedRules.Clear();
        _logger.Info("SafetyRule gate host stopped");

    }

    public async Task ReloadRulesAsync(CancellationToken ct)
    {
        // Rules stay registered throughout; between a rule's StopAsync and StartAsync,
        // ConditionGroupSafetyRule is unstarted, so its group checks block until StartAsync
        // republishes.
        foreach (var rule in _loadedRules)
        {
            try
            {
                // Cancellation is rethrown, leaving later rules untouched and a rule stopped in
                // this pass stopped until the next reload or StopAsync.
                await rule.StopAsync(ct).ConfigureAwait(false);
                await rule.StartAsync(ct).ConfigureAwait(false);
                _logger.Info("SafetyRule reloaded: " + rule.RuleId);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.Warn("SafetyRule reload failed: " + rule.RuleId + ", " + ex.Message);
            }
        }
        _logger.Info("SafetyRule gate host reloaded, rules count: " + _loadedRules.Count);
    }

    public void Dispose()
    {
        // _disposed is set first so RequestReload drops events arriving while the host stops.
        if (_disposed) return;
        _disposed = true;

        try
        {
            // StopAsync runs on the thread pool and is waited for at most five seconds; after a
            // timeout it may still be running in the background.
            var task = Task.Run(() => StopAsync(CancellationToken.None));
            if (!task.Wait(TimeSpan.FromSeconds(5)))
            {
                _logger.Warn("SafetyRule host dispose timed out waiting for StopAsync (5s), abandoning wait.");
            }
        }
        catch (Exception ex)
        {
            _logger.Warn("SafetyRule host dispose failed: " + ex.GetBaseException().Message);
        }
        _reloadCts.Dispose();
    }

    private void RequestReload()
    {
        lock (_reloadGate)
        {
            // Requests that arrive before StartAsync subscribes, after StopAsync begins or after
            // Dispose are dropped.
            if (!_started || _disposed) return;
            _reloadRequested = true;
            // Only one worker runs at a time; while one runs, setting the flag is enough, since
            // the worker checks it after each pass.
            if (_reloadWorker.IsCompleted)
            {
                _reloadWorker = Task.Run(ReloadWorkerAsync);
            }
        }
    }

    private async Task ReloadWorkerAsync()
    {
        for (;;)
        {
            lock (_reloadGate)
            {
                // Reading and clearing under the gate means a request arriving after this point
                // sets the flag again and gets its own pass instead of being lost.
                if (!_reloadRequested) break;
                _reloadRequested = false;
            }

            try
            {
                await ReloadRulesAsync(_reloadCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation from StopAsync ends the worker even if a request is still pending.
                break;
            }
            catch (Exception ex)
            {
                // Other failures are logged and the loop continues, picking up any request that
                // arrived meanwhile.
                _logger.Error("[SafetyRuleHost] 热重载失败: " + ex.Message, ex);
            }
        }
    }
}
