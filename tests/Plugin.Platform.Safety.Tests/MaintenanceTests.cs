/*
 * Covers the module's maintenance state: the disk-space variable provider, the run-hour timers in
 * MaintenanceHoursProvider, the usage counters behind IHardwareUsageRecorder and the
 * MonitorRuntimeStateStore file that persists them. Each service is resolved from a module load on
 * the shared TestHost. A later LoadModule on the same host acts as a restart that must read back
 * what the first instance saved. Hours are kept under "maint:<timer id>" keys and counts under
 * "count:<counter id>", and both are mirrored into variables that the tests read.
 */
using BRAVANIA.Core.Events;
using BRAVANIA.Equipment.Maintenance;
using Plugin.Platform.Safety.Monitoring;
using Prism.Events;
using Xunit;

namespace Plugin.Platform.Safety.Tests;

public class MaintenanceTests
{
    /// <summary>
    /// Counts "Moves" on "Axis/X", falls due at 100 and mirrors its count into the given variable
    /// path. The tests derive variants from it with `with`.
    /// </summary>
    private static readonly HardwareUsageCounterDefinition Spindle = new()
    {
        Id = "spindle_cycles",
        ResourcePath = "Axis/X",
        MetricKey = "Moves",
        DueCount = 100,
        VariablePath = "Safety/Usage/spindle_cycles"
    };

    [Fact]
    public void Disk_provider_publishes_the_lowest_free_percent_on_start()
    {
        using var host = new TestHost();
        var provider = host.LoadModule().Resolve<DiskSpaceVariableProvider>();

        provider.Start();
        // The second Start must not start the provider again; the "started" line is expected
        // exactly once in the log.
        provider.Start();
        var minimum = host.Variables.Get("System/Disk/MinimumFreePercent")?.Value;
        // Per-drive values end in "/FreePercent". The published minimum must be a double equal to
        // the smallest of them and lie between 0 and 100.
        var perDrive = host.Variables.GetAll()
            .Where(v => v.Path.EndsWith("/FreePercent", StringComparison.Ordinal))
            .Select(v => (double)v.Value!)
            .ToList();
        provider.Stop();

        Assert.NotEmpty(perDrive);
        Assert.Equal(perDrive.Min(), Assert.IsType<double>(minimum));
        Assert.InRange((double)minimum!, 0, 100);
        Assert.Single(host.Log.Lines, l => l == "INFO [DiskSpaceProvider] started");
    }

    // The provider's loop is its only way in: it ticks 500 ms after Start (seeding from the
    // persisted hours, adding ~0 s) and then every 5 s, so this test waits for the second tick.
    [Fact]
    public void Hours_count_only_while_running_resume_from_persisted_hours_and_persist_on_stop()
    {
        using var host = new TestHost();
        // Four timers cover the cases. "on" follows a true variable and "always" has no running
        // variable, so only these two gain time. "ghost" points at a variable that is never set,
        // and "off" at one holding the string "false", so both keep their seeded hours.
        host.WriteSection("MaintenanceTimers", new MaintenanceTimerSet
        {
            Timers =
            [
                new() { Id = "on", RunningVariablePath = "Machine/Running" },
                new() { Id = "always", RunningVariablePath = "" },
                new() { Id = "ghost", RunningVariablePath = "Machine/Missing" },
                new() { Id = "off", RunningVariablePath = "Machine/Idle" }
            ]
        });
        host.SetVariable("Machine/Running", true);
        host.SetVariable("Machine/Idle", "false");
        var container = host.LoadModule();
        // Hours are seeded into the store before the provider is resolved and started. The first
        // tick loads them: the "on" variable shows 2.5.
        container.Resolve<MonitorRuntimeStateStore>().WriteAccumHours(new Dictionary<string, double>
        {
            ["maint:on"] = 2.5, ["maint:ghost"] = 0.75, ["maint:off"] = 1.0
        });
        var provider = container.Resolve<MaintenanceHoursProvider>();

        provider.Start();
        // Every tick writes a new snapshot of each timer's variable; "off" is written last.
        TestHost.WaitUntil(() => host.Variables.Get("System/Maintenance/off/Hours") is not null);
        var firstTick = host.Variables.Get("System/Maintenance/off/Hours");
        var seeded = host.Variables.Get("System/Maintenance/on/Hours")?.Value;
        // The second tick writes a new variable object for "off", so a reference change marks it.
        // The first tick is about 500 ms after Start and the next about 5 s later, hence the
        // longer 20 s limit.
        TestHost.WaitUntil(() => !ReferenceEquals(firstTick, host.Variables.Get("System/Maintenance/off/Hours")), 20_000);
        provider.Stop();
        var reloaded = host.LoadModule().Resolve<MaintenanceHoursProvider>();

        Assert.Equal(2.5, seeded);
        Assert.Equal(1.0, firstTick!.Value);
        // Roughly 5 s separate the two ticks. The range 4 to 30 s is written in hours, for example
        // 4.0 / 3600 ≈ 0.0011 h above the seeded 2.5 h.
        Assert.InRange(provider.GetHours("on"), 2.5 + 4.0 / 3600, 2.5 + 30.0 / 3600);
        Assert.InRange(provider.GetHours("always"), 4.0 / 3600, 30.0 / 3600);
        Assert.Equal(0.75, provider.GetHours("ghost"));
        Assert.Equal(1.0, provider.GetHours("off"));
        // Stop persisted the totals, so a freshly loaded provider reads back exactly the same
        // hours for the timers that ran.
        Assert.Equal(provider.GetHours("on"), reloaded.GetHours("on"));
        Assert.Equal(provider.GetHours("always"), reloaded.GetHours("always"));
    }

    [Fact]
    public void Reset_zeroes_persisted_hours_and_the_variable_and_the_running_total()
    {
        using var host = new TestHost();
        host.WriteSection("MaintenanceTimers", new MaintenanceTimerSet
        {
            Timers = [new() { Id = "filter", RunningVariablePath = "Machine/Idle" }]
        });
        var container = host.LoadModule();
        container.Resolve<MonitorRuntimeStateStore>().WriteAccumHours(new Dictionary<string, double> { ["maint:filter"] = 3.0 });
        var provider = container.Resolve<MaintenanceHoursProvider>();

        provider.Start();
        // Waits for the first tick (~500 ms), which loads the 3 h into the running total.
        TestHost.WaitUntil(() => host.Variables.Get("System/Maintenance/filter/Hours") is not null);
        // Reset has to clear three places at once: the variable, the persisted store and the
        // in-memory running total. The assertions below check each of them.
        provider.Reset("filter");
        var afterReset = host.Variables.Get("System/Maintenance/filter/Hours")?.Value;
        var persistedAfterReset = provider.GetHours("filter");
        // Stop persists the running total; a total left at 3 h would be written back here.
        provider.Stop();

        Assert.Equal(0.0, afterReset);
        Assert.Equal(0.0, persistedAfterReset);
        Assert.Equal(0.0, provider.GetHours("filter"));
        Assert.Equal(0.0, host.LoadModule().Resolve<MaintenanceHoursProvider>().GetHours("filter"));
    }

    [Fact]
    public void Usage_counter_counts_persists_across_instances_and_resets()
    {
        using var host = new TestHost();
        var recorder = host.LoadModule().Resolve<IHardwareUsageRecorder>();
        recorder.Register(Spindle);

        Assert.True(recorder.TryIncrement("Axis/X", "Moves"));
        // The resource name is matched after trimming and the amount defaults to 1, so 1 + 3 = 4
        // is written to the counter's variable as a long.
        Assert.True(recorder.TryIncrement(" Axis/X ", "Moves", 3));
        Assert.Equal(4L, host.Variables.Get(Spindle.VariablePath)?.Value);

        var restarted = host.LoadModule().Resolve<IHardwareUsageRecorder>();
        // A new recorder instance registers the same definition and picks up the persisted count
        // of 4. Registration also fills in a WarnRatio of 0.8 and sets ResourceName from
        // ResourcePath.
        restarted.Register(Spindle);
        var counter = Assert.Single(restarted.GetCounters());
        Assert.Equal(4L, counter.Count);
        Assert.Equal(0.8, counter.Definition.WarnRatio);
        Assert.Equal("Axis/X", counter.Definition.ResourceName);
        Assert.True(restarted.TryIncrement("Axis/X", "Moves", 2));
        Assert.Equal(6L, host.Variables.Get(Spindle.VariablePath)?.Value);

        // Ids are matched without regard to case. Reset zeroes the in-memory count, the variable
        // and the "count:spindle_cycles" entry that a separate store instance reads back.
        Assert.True(restarted.TryReset("SPINDLE_CYCLES"));
        Assert.Equal(0L, Assert.Single(restarted.GetCounters()).Count);
        Assert.Equal(0L, host.Variables.Get(Spindle.VariablePath)?.Value);
        Assert.Equal(0L, host.LoadModule().Resolve<MonitorRuntimeStateStore>().GetAccumCount("count:spindle_cycles"));
        Assert.False(restarted.TryReset("unknown"));
    }

    [Fact]
    public void Usage_counter_refuses_unknown_pairs_non_positive_amounts_and_untracked_definitions()
    {
        using var host = new TestHost();
        var recorder = host.LoadModule().Resolve<IHardwareUsageRecorder>();
        recorder.Register(Spindle);
        // A DueCount of 0 and a blank id both leave a definition untracked. GetCounters still
        // shows only Spindle, and increments on "Homes" or "Faults" are refused.
        recorder.Register(Spindle with { Id = "untracked", MetricKey = "Homes", DueCount = 0 });
        recorder.Register(Spindle with { Id = " ", MetricKey = "Faults" });

        Assert.False(recorder.TryIncrement("Axis/Y", "Moves"));
        Assert.False(recorder.TryIncrement("Axis/X", "Jogs"));
        Assert.False(recorder.TryIncrement("Axis/X", "Homes"));
        Assert.False(recorder.TryIncrement("Axis/X", "Faults"));
        // Zero and negative amounts are refused rather than applied, so the count stays at 0
        // through every call above.
        Assert.False(recorder.TryIncrement("Axis/X", "Moves", 0));
        Assert.False(recorder.TryIncrement("Axis/X", "Moves", -5));
        Assert.Equal(0L, Assert.Single(recorder.GetCounters()).Count);
    }

    [Fact]
    public void Usage_counter_announces_a_catalog_change_only_when_the_definition_changes()
    {
        using var host = new TestHost();
        var recorder = host.LoadModule().Resolve<IHardwareUsageRecorder>();
        var events = new List<MonitorRuleCatalogChangedEvent>();
        host.Events.GetEvent<PubSubEvent<MonitorRuleCatalogChangedEvent>>().Subscribe(events.Add);

        recorder.Register(Spindle);
        // Registering an identical definition publishes no event.
        recorder.Register(Spindle);
        // Equal once trimmed and with the default warn ratio filled in.
        recorder.Register(Spindle with { Id = " spindle_cycles ", WarnRatio = 0.8 });
        var unchanged = events.Count;
        // Only a real change, here DueCount 100 to 200, publishes a second event. The changed
        // definition replaces the counter instead of adding another.
        recorder.Register(Spindle with { DueCount = 200 });

        Assert.Equal(1, unchanged);
        Assert.Equal(2, events.Count);
        // The event records "HardwareUsageCounterService" as its source, along with the value 1.
        Assert.Equal(new MonitorRuleCatalogChangedEvent("HardwareUsageCounterService", 1), events[^1]);
        Assert.Equal(200, Assert.Single(recorder.GetCounters()).Definition.DueCount);
    }

    [Fact]
    public void Corrupt_state_file_reads_as_empty_and_is_replaced_by_the_next_save()
    {
        using var host = new TestHost();
        var store = host.LoadModule().Resolve<MonitorRuntimeStateStore>();
        Directory.CreateDirectory(Path.GetDirectoryName(store.StateFilePath)!);
        // The state file is overwritten with malformed JSON. Reads must then return zero and log a
        // warning instead of throwing.
        File.WriteAllText(store.StateFilePath, "{ not json");

        Assert.Equal(0L, store.GetAccumCount("count:a"));
        Assert.Equal(0.0, store.GetAccumHours("maint:a"));
        Assert.Contains(host.Log.Lines, l => l.StartsWith("WARN [MonitorRuntimeState]", StringComparison.Ordinal));
        // IncrementAccumCount returns the new total, 0 + 2 = 2, and the save writes a valid file
        // over the corrupt one.
        Assert.Equal(2L, store.IncrementAccumCount("count:a", 2));

        // The file is read back as a dictionary keyed by rule key with RuleRuntimeState values. It
        // holds only the one counter.
        var saved = host.Json.ReadOrDefault<Dictionary<string, MonitorRuntimeStateStore.RuleRuntimeState>>(store.StateFilePath);
        Assert.Equal(2L, Assert.Single(saved!).Value.AccumCount);
        Assert.Equal(2L, host.LoadModule().Resolve<MonitorRuntimeStateStore>().GetAccumCount("count:a"));
    }
}
