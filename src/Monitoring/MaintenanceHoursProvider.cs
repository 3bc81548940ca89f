/*
 * Accumulates operating hours per maintenance timer on a background thread, publishes them as
 * variables and periodically saves them to the runtime state store. About every 5 s the loop
 * measures the elapsed time and passes it to Tick. Tick reloads the timer catalog and seeds an
 * accumulator from the saved value the first time an id appears. It adds the elapsed seconds while
 * the timer's running variable reads true, publishes the rounded hours and saves them once the
 * thresholds are met. Stop forces a final save of every accumulator, and Reset clears the saved,
 * in-memory and published values.
 */
using System.Diagnostics;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Core.Rules.Parsing;
using BRAVANIA.Variable.Abstractions;
using BRAVANIA.Variable.Models;
using BRAVANIA.Machine.Configuration;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Platform.Safety.Monitoring;

[Singleton]
public sealed class MaintenanceHoursProvider : IDisposable
{
    private const string GroupPrefix = "System/Maintenance";
    /// <summary>
    /// Saving is throttled by two limits that must both hold, 5 minutes since the last save and a
    /// change of at least 0.25 h. For example, 10 minutes of running changes the value by only
    /// 0.167 h, so nothing is saved yet.
    /// </summary>
    private static readonly TimeSpan PersistMinInterval = TimeSpan.FromMinutes(5);
    private const int SyncIntervalMs = 5000;
    private const double PersistDeltaHours = 0.25;

    private readonly ILogService _logger;
    private readonly MaintenanceTimerCatalog _catalog;
    private readonly MonitorRuntimeStateStore _runtimeState;
    private readonly IVariableService? _variables;
    private readonly IVariableEditor? _editor;

    private Thread? _thread;
    private volatile bool _running;
    private readonly object _gate = new();
    /// <summary>
    /// Keyed case-insensitively by trimmed timer id and only touched under _gate. Ids that drop out
    /// of the catalog keep their entries, and PersistAll still flushes them.
    /// </summary>
    private readonly Dictionary<string, Accumulator> _accumulators = new(StringComparer.OrdinalIgnoreCase);
    private readonly ManualResetEventSlim _stopEvent = new(false);

    /// <summary>
    /// Records the paths already registered through the editor, so Register runs once per path. It
    /// is only accessed from Tick, which holds _gate.
    /// </summary>
    private readonly HashSet<string> _published = new(StringComparer.OrdinalIgnoreCase);

    public MaintenanceHoursProvider(
        ILogService logger,
        MaintenanceTimerCatalog catalog,
        MonitorRuntimeStateStore runtimeState,
        IVariableService? variables = null)
    {
        _logger = logger;
        _catalog = catalog;
        _runtimeState = runtimeState;
        _variables = variables;
        // This is non-null only when the variable service also implements IVariableEditor.
        // Otherwise values are written with SetRaw and no definition is registered.
        _editor = variables as IVariableEditor;
    }

    /// <summary>
    /// Reads the saved value, not the live accumulator, so the result can trail the published hours
    /// by up to the save thresholds.
    /// </summary>
    public double GetHours(string id) => _runtimeState.GetAccumHours(StateKey(id));

    public void Start()
    {
        if (_running) return;
        _running = true;
        // Clears any signal left by an earlier Stop, so the new loop does not exit at once.
        _stopEvent.Reset();
        _thread = new Thread(SyncLoop)
        {
            IsBackground = true,
            Name = "MaintenanceHours"
        };
        _thread.Start();
        _logger.Info("[MaintenanceHours] started");
    }

    public void Stop()
    {
        _running = false;
        _stopEvent.Set();
        // Waits at most 2 s for the loop. The forced flush afterwards writes every accumulator
        // whatever the thresholds say.
        _thread?.Join(2000);
        _thread = null;
        PersistAll(force: true);
    }

    public void Dispose() => Stop();

    public void Reset(string id)
    {
        // Shares Tick's lock, so a tick cannot add seconds to the old total between the store
        // reset and the accumulator reset.
        lock (_gate)
        {
            _runtimeState.ResetAccumHours(StateKey(id));
            if (_accumulators.TryGetValue(id, out var acc))
            {
                acc.Seconds = 0;
                acc.PersistedHours = 0;
            }
        }

        // This write happens outside the lock. The next Tick republishes from the zeroed
        // accumulator anyway.
        _variables?.SetRaw(
            $"{GroupPrefix}/{id}/Hours",
            0.0,
            VarQuality.Good,
            new WriteOrigin("Safety:MaintenanceHours"));
    }

    private void SyncLoop()
    {
        // Starts after a 500 ms delay and exits at once if Stop signals during that wait.
        if (_stopEvent.Wait(500))
            return;

        var stopwatch = Stopwatch.StartNew();
        while (_running)
        {
            try
            {
                var elapsed = stopwatch.Elapsed.TotalSeconds;
                // Restarting before Tick makes the next elapsed value include Tick's own duration
                // plus the wait, so no time is lost between iterations.
                stopwatch.Restart();
                if (elapsed is < 0 or > 60.0)
                    elapsed = 0; // 抗抖动：异常耗时（系统休眠/线程挂起）丢弃

                Tick(elapsed, DateTime.UtcNow);
            }
            catch (Exception ex)
            {
                _logger.Warn($"[MaintenanceHours] sync failed: {ex.Message}");
            }

            // Returns early when Stop sets the event, and the loop then ends because _running is
            // false.
            _stopEvent.Wait(SyncIntervalMs);
        }
    }

    private void Tick(double deltaSec, DateTime now)
    {
        var catalog = _catalog.Load();
        var timers = catalog.Timers ?? new List<MaintenanceTimer>();

        lock (_gate)
        {
            foreach (var timer in timers)
            {
                var id = timer.Id?.Trim() ?? string.Empty;
                if (string.IsNullOrEmpty(id))
                    continue;

                if (!_accumulators.TryGetValue(id, out var acc))
                {
                    // 首次见到定时器:种子取已持久化 RuntimeState 值(重启续计)
                    var seed = _runtimeState.GetAccumHours(StateKey(id));
                    // A saved value of 12.5 h gives Seconds = 45000. LastPersistAt = now means the
                    // first save waits at least 5 minutes.
                    acc = new Accumulator
                    {
                        Seconds = seed * 3600.0,
                        PersistedHours = seed,
                        LastPersistAt = now
                    };
                    _accumulators[id] = acc;
                }

                if (IsRunning(timer.RunningVariablePath))
                    acc.Seconds += deltaSec;

                // Continuing the seed example, 45000 + 5 s gives 45005 / 3600 ≈ 12.5014 h, which
                // is published as 12.5.
                var hours = acc.Seconds / 3600.0;
                PublishHours(id, hours);
                PersistIfDue(id, acc, hours, now, force: false);
            }
        }
    }

    /// <summary>
    /// A blank path means the timer always accumulates. With no variable service, a missing
    /// variable or an unparsable value, the result is false and no time is added.
    /// </summary>
    private bool IsRunning(string runningVariablePath)
    {
        var path = runningVariablePath?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(path))
            return true;

        if (_variables is null)
            return false;

        var snap = _variables.Get(path);
        return snap is { } s && ValueParser.ParseBool(s.Value, fallback: false);
    }

    private void PublishHours(string id, double hours)
    {
        var path = $"{GroupPrefix}/{id}/Hours";
        if (_editor is not null && !_published.Contains(path))
        {
            _editor.Register(new VariableDef
            {
                Path = path,
                DisplayName = $"{id} 累计工时",
                Type = VarType.Float,
                DefaultValue = Math.Round(hours, 2),
                Source = VarSource.Software,
                Access = VarAccess.Public,
                Remarks = "保养累计工时(小时)"
            });
            _published.Add(path);
        }

        _variables?.SetRaw(
            path,
            Math.Round(hours, 2),
            VarQuality.Good,
            new WriteOrigin("Safety:MaintenanceHours"));
    }

    private void PersistIfDue(string id, Accumulator acc, double hours, DateTime now, bool force)
    {
        var deltaChange = Math.Abs(hours - acc.PersistedHours) >= PersistDeltaHours;
        var intervalDue = now - acc.LastPersistAt >= PersistMinInterval;
        // With force set, both thresholds are ignored.
        if (!force && (!deltaChange || !intervalDue))
            return;

        try
        {
            _runtimeState.WriteAccumHours(new Dictionary<string, double>
            {
                [StateKey(id)] = hours
            });
            // These are updated only after a successful write. After a failure the thresholds stay
            // met, so the next Tick tries again.
            acc.PersistedHours = hours;
            acc.LastPersistAt = now;
        }
        catch (Exception ex)
        {
            _logger.Warn($"[MaintenanceHours] 落盘失败 id={id}: {ex.Message}");
        }
    }

    private void PersistAll(bool force)
    {
        lock (_gate)
        {
            var now = DateTime.UtcNow;
            foreach (var (id, acc) in _accumulators)
                PersistIfDue(id, acc, acc.Seconds / 3600.0, now, force);
        }
    }

    /// <summary>
    /// The "maint:" key form is shared by GetHours, Reset, seeding and saving.
    /// </summary>
    private static string StateKey(string id) => $"maint:{id}";

    /// <summary>
    /// Seconds is the live total. PersistedHours and LastPersistAt describe the last successful
    /// save and drive the threshold checks.
    /// </summary>
    private sealed class Accumulator
    {
        public double Seconds { get; set; }
        public double PersistedHours { get; set; }
        public DateTime LastPersistAt { get; set; }
    }
}

public sealed class MaintenanceTimer
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>运行变量;留空时恒累计。</summary>
    public string RunningVariablePath { get; set; } = string.Empty;
    public double WarnHours { get; set; }
    public double AlarmHours { get; set; }
}

public sealed class MaintenanceTimerSet
{
    public const int CurrentSchemaVersion = 1;

    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    public List<MaintenanceTimer> Timers { get; set; } = new();
}

[Singleton]
public sealed class MaintenanceTimerCatalog
{
    /// <summary>
    /// Captured once at construction, and Load returns that same object on every tick.
    /// </summary>
    private readonly MaintenanceTimerSet _definition;

    public MaintenanceTimerCatalog(IActiveMachineDefinition active)
        => _definition = active.Capture().GetSection<MaintenanceTimerSet>("MaintenanceTimers");

    public MaintenanceTimerSet Load() => _definition;
}
