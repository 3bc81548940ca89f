/*
 * Keeps per-id runtime counters (accumulated hours and accumulated counts) in one JSON dictionary
 * that survives restarts. Every public method takes one lock and loads the dictionary through
 * LoadLocked. Disk is read only on first use; after that the in-memory cache serves all later
 * calls. Write methods change the cache and then write the whole dictionary back through
 * IJsonStore.WriteAtomic. Hours and counts share one key space, so a rule id and a counter id that
 * match ignoring case land in the same entry. A missing, unreadable or unparsable file yields an
 * empty table, so every getter returns 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Platform.Safety.Monitoring;

/// <summary>
/// 监控规则运行态持久化存储（产品期望：关机/断电不丢计数与累计工时）。
/// 经 <see cref="IJsonStore"/> 读写状态目录 monitor-rules/runtime-state.json。
/// </summary>
[Singleton]
public sealed class MonitorRuntimeStateStore
{
    private readonly IJsonStore _jsonStore;
    private readonly IStoragePathService _pathService;
    private readonly ILogService _logger;
    /// <summary>
    /// Serialises cache access and file writes across threads; every path into LoadLocked and
    /// SaveLocked holds it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Loaded once and then reused, so later changes made to the file outside this class are not
    /// picked up.
    /// </summary>
    private Dictionary<string, RuleRuntimeState>? _cache;

    public MonitorRuntimeStateStore(IJsonStore jsonStore, IStoragePathService pathService, ILogService logger)
    {
        _jsonStore = jsonStore;
        _pathService = pathService;
        _logger = logger;
    }

    public string StateFilePath => _pathService.GetStatePath(StateCfgSegments);

    /// <summary>读取指定规则的累计工时（小时）。<paramref name="ruleId"/> 缺失或文件不存在时返回 0。</summary>
    public double GetAccumHours(string ruleId)
    {
        lock (_gate)
        {
            var states = LoadLocked();
            // A negative stored value reads as 0.
            return states.TryGetValue(ruleId, out var state) ? Math.Max(0d, state.AccumHours) : 0d;
        }
    }

    /// <summary>批量写入累计工时；空字典直接返回。写入走 <see cref="IJsonStore.WriteAtomic{T}"/> 原子落盘。</summary>
    public void WriteAccumHours(IReadOnlyDictionary<string, double> updates)
    {
        // Empty input returns before taking the lock, so nothing is written.
        if (updates.Count == 0) return;

        lock (_gate)
        {
            var states = LoadLocked();
            foreach (var (ruleId, hours) in updates)
            {
                if (!states.TryGetValue(ruleId, out var state))
                {
                    state = new RuleRuntimeState();
                    states[ruleId] = state;
                }

                // Negative hours are stored as 0. The whole dictionary, counts included, is
                // rewritten once after the loop.
                state.AccumHours = Math.Max(0d, hours);
            }

            SaveLocked(states);
        }
    }

    /// <summary>复位指定规则累计工时为 0（耗材更换），供 Safety.Config 后台 visitor 调用。</summary>
    public void ResetAccumHours(string ruleId) => WriteAccumHours(new Dictionary<string, double> { [ruleId] = 0d });

    /// <summary>读取指定计数项的累计次数。<paramref name="counterId"/> 缺失或文件不存在时返回 0。</summary>
    public long GetAccumCount(string counterId)
    {
        lock (_gate)
        {
            var states = LoadLocked();
            return states.TryGetValue(counterId, out var state) ? Math.Max(0L, state.AccumCount) : 0L;
        }
    }

    /// <summary>原子累加计数项（补记单次+1、补记N次+N，评估路径持久化）。返回累加后的值。</summary>
    public long IncrementAccumCount(string counterId, long amount)
    {
        // A zero or negative amount changes nothing and returns the current count; for example,
        // amount -5 with a stored 12 returns 12.
        if (amount <= 0) return GetAccumCount(counterId);
        lock (_gate)
        {
            var states = LoadLocked();
            if (!states.TryGetValue(counterId, out var state))
            {
                state = new RuleRuntimeState();
                states[counterId] = state;
            }

            // A negative stored count restarts from 0 before adding, so a stored -2 plus 3 gives
            // 3. checked makes an overflow past long.MaxValue throw OverflowException before the
            // assignment, so the entry keeps its old value.
            state.AccumCount = checked(Math.Max(0L, state.AccumCount) + amount);
            SaveLocked(states);
            return state.AccumCount;
        }
    }

    /// <summary>复位计数项为 0（耗材更换），供 Safety.Config 后台 visitor 调用。</summary>
    public void ResetAccumCount(string counterId)
    {
        lock (_gate)
        {
            var states = LoadLocked();
            if (!states.TryGetValue(counterId, out var state))
            {
                state = new RuleRuntimeState();
                states[counterId] = state;
            }
            state.AccumCount = 0L;
            SaveLocked(states);
        }
    }

    private Dictionary<string, RuleRuntimeState> LoadLocked()
    {
        if (_cache is not null) return _cache;

        var path = StateFilePath;
        // A missing file gives an empty case-insensitive table without calling the JSON store.
        if (!File.Exists(path))
        {
            _cache = new Dictionary<string, RuleRuntimeState>(StringComparer.OrdinalIgnoreCase);
            return _cache;
        }

        try
        {
            // The copy rebuilds the table with a case-insensitive comparer. Keys that differ only
            // in case make the copy throw, and the catch below turns that into an empty table.
            var loaded = _jsonStore.ReadOrDefault<Dictionary<string, RuleRuntimeState>>(path);
            _cache = loaded is null
                ? new Dictionary<string, RuleRuntimeState>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, RuleRuntimeState>(loaded, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            // 工厂铁律：损坏/版本不符文件 → 日志 + 默认空表，绝不抛异常崩进程。
            _logger.Warn($"[MonitorRuntimeState] 读取运行态失败，按空表处理: {ex.Message}");
            _cache = new Dictionary<string, RuleRuntimeState>(StringComparer.OrdinalIgnoreCase);
        }

        return _cache;
    }

    private void SaveLocked(Dictionary<string, RuleRuntimeState> states)
        => _jsonStore.WriteAtomic(StateFilePath, states);

    /// <summary>
    /// Relative segments passed to IStoragePathService.GetStatePath, which resolves the full path
    /// on every access.
    /// </summary>
    private static readonly string[] StateCfgSegments = { "monitor-rules", "runtime-state.json" };

    /// <summary>运行态文件中单条规则的状态（累计工时与累计计数）。</summary>
    public sealed class RuleRuntimeState
    {
        public double AccumHours { get; set; }
        /// <summary>CountCheck 规则累计数（旧文件缺失字段时取 0）。</summary>
        public long AccumCount { get; set; }
    }
}
