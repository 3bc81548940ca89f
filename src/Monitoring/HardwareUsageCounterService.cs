/*
 * Keeps usage counters for hardware resources, each reachable by its id and by a resource-path
 * plus metric-key coordinate. Register normalizes and stores a definition, TryIncrement finds it
 * by coordinate, and TryReset finds it by id. All three work under one lock against the runtime
 * state store and then write the current count to the definition's integer variable. A definition
 * that is new or differs from the stored one raises a catalog-changed event carrying the number of
 * counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prism.Events;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Core.Events;
using BRAVANIA.Equipment.Maintenance;
using BRAVANIA.Plugin.SDK.Registration;
using BRAVANIA.Variable.Abstractions;
using BRAVANIA.Variable.Models;

namespace Plugin.Platform.Safety.Monitoring;

[Singleton]
[Singleton<IHardwareUsageRecorder>]
public sealed class HardwareUsageCounterService : IHardwareUsageRecorder
{
	private readonly MonitorRuntimeStateStore _runtimeState;
	private readonly ILogService _logger;
	private readonly IVariableService? _variables;
	private readonly IVariableEditor? _editor;
	private readonly IEventAggregator? _eventBus;
	/// <summary>
	/// Guards both dictionaries, the published set, and the pairing of each count change with its
	/// variable write.
	/// </summary>
	private readonly object _gate = new();
	private readonly Dictionary<string, HardwareUsageCounterDefinition> _definitions = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Holds one id per coordinate; if two definitions share a coordinate, the later registration
	/// takes it and the earlier one can no longer be incremented.
	/// </summary>
	private readonly Dictionary<string, string> _idsByCoordinate = new(StringComparer.OrdinalIgnoreCase);
	private readonly HashSet<string> _published = new(StringComparer.OrdinalIgnoreCase);

	public HardwareUsageCounterService(MonitorRuntimeStateStore runtimeState, ILogService logger,
		IVariableService? variables = null, IEventAggregator? eventBus = null)
	{
		_runtimeState = runtimeState;
		_logger = logger;
		_variables = variables;
		_editor = variables as IVariableEditor;
		_eventBus = eventBus;
	}

	public void Register(HardwareUsageCounterDefinition definition)
	{
		try
		{
			// DueCount <= 0 表示不跟踪：复位也没有变量可写，无意义。
			if (definition is null
					|| string.IsNullOrWhiteSpace(definition.Id)
					|| string.IsNullOrWhiteSpace(definition.ResourcePath)
					|| string.IsNullOrWhiteSpace(definition.MetricKey)
					|| definition.DueCount <= 0)
				return;
			var changed = false;
			lock (_gate)
			{
				// Names fall back to the trimmed path and key when blank, and a WarnRatio outside
				// (0, 1), such as 1.5, becomes 0.8.
				var normalized = definition with
				{
					Id = definition.Id.Trim(),
					ResourcePath = definition.ResourcePath.Trim(),
					ResourceName = string.IsNullOrWhiteSpace(definition.ResourceName) ? definition.ResourcePath.Trim() : definition.ResourceName.Trim(),
					MetricKey = definition.MetricKey.Trim(),
					MetricName = string.IsNullOrWhiteSpace(definition.MetricName) ? definition.MetricKey.Trim() : definition.MetricName.Trim(),
					WarnRatio = definition.WarnRatio is > 0 and < 1 ? definition.WarnRatio : 0.8
				};
				// Record equality compares every member, so re-registering an identical definition
				// leaves changed false and raises no event.
				changed = !_definitions.TryGetValue(normalized.Id, out var old) || old != normalized;
				_definitions[normalized.Id] = normalized;
				// A definition whose coordinate changes drops its old coordinate entry, so the former
				// resource no longer counts it.
				if (old is not null && _idsByCoordinate.TryGetValue(Coordinate(old.ResourcePath, old.MetricKey), out var oldId)
						&& string.Equals(oldId, old.Id, StringComparison.OrdinalIgnoreCase))
					_idsByCoordinate.Remove(Coordinate(old.ResourcePath, old.MetricKey));
				// The id check above keeps a coordinate that another definition has since claimed;
				// the new coordinate is then bound to this id.
				_idsByCoordinate[Coordinate(normalized.ResourcePath, normalized.MetricKey)] = normalized.Id;
				// Publishes right away with whatever count the state store already holds, which
				// need not be zero.
				PublishLocked(normalized, _runtimeState.GetAccumCount(StateKey(normalized.Id)));
			}
			// 目录变了：已编译的硬件判定事实过期（生命周期计数器告警），目录缓存必须失效，
			// 否则达标不清零、复位写变量反而加剧。
			if (changed)
				_eventBus?.GetEvent<PubSubEvent<MonitorRuleCatalogChangedEvent>>()
					.Publish(new MonitorRuleCatalogChangedEvent("HardwareUsageCounterService", GetCounters().Count));
		}
		catch (Exception ex)
		{
			_logger.Warn($"[HardwareUsage] 注册失败 id={definition?.Id}: {ex.Message}");
		}
	}

	public bool TryIncrement(string resourcePath, string metricKey, long amount = 1)
	{
		// A zero or negative amount changes nothing and reports false, as does an unknown
		// coordinate.
		if (amount <= 0) return false;
		try
		{
			lock (_gate)
			{
				if (!_idsByCoordinate.TryGetValue(Coordinate(resourcePath, metricKey), out var id)
						|| !_definitions.TryGetValue(id, out var definition))
					return false;
				// The store returns the new total, and that total is what gets published.
				var count = _runtimeState.IncrementAccumCount(StateKey(id), amount);
				PublishLocked(definition, count);
				return true;
			}
		}
		catch (Exception ex)
		{
			_logger.Warn($"[HardwareUsage] 计数失败 resource={resourcePath}, metric={metricKey}: {ex.Message}");
			return false;
		}
	}

	public bool TryReset(string counterId)
	{
		try
		{
			lock (_gate)
			{
				// The id is matched as given, ignoring case; registered ids were trimmed, so
				// padded input finds nothing.
				if (!_definitions.TryGetValue(counterId, out var definition))
					return false;
				_runtimeState.ResetAccumCount(StateKey(definition.Id));
				PublishLocked(definition, 0);
				return true;
			}
		}
		catch (Exception ex)
		{
			_logger.Warn($"[HardwareUsage] 复位失败 id={counterId}: {ex.Message}");
			return false;
		}
	}

	public IReadOnlyList<HardwareUsageCounterSnapshot> GetCounters()
	{
		lock (_gate)
		{
			return _definitions.Values
				.OrderBy(definition => definition.ResourcePath, StringComparer.OrdinalIgnoreCase)
				.ThenBy(definition => definition.MetricKey, StringComparer.OrdinalIgnoreCase)
				.Select(definition => new HardwareUsageCounterSnapshot(
					definition,
					_runtimeState.GetAccumCount(StateKey(definition.Id))))
				.ToArray();
		}
	}

	private void PublishLocked(HardwareUsageCounterDefinition definition, long count)
	{
		// Registers the variable once per path; an InvalidOperationException from the editor is
		// swallowed and the value is still written below.
		if (_editor is not null && _published.Add(definition.VariablePath))
		{
			try
			{
				_editor.Register(new VariableDef
				{
					Path = definition.VariablePath,
					DisplayName = $"{definition.ResourceName} {definition.MetricName}",
					Type = VarType.Int,
					DefaultValue = count,
					Source = VarSource.Internal,
					Access = VarAccess.R,
					Remarks = "硬件维护累计次数"
				});
			}
			catch (InvalidOperationException)
			{
			}
		}
		_variables?.SetRaw(definition.VariablePath, count, VarQuality.Good, new WriteOrigin("Safety:HardwareUsage"));
	}

	/// <summary>
	/// Trims both parts, treating null as empty, and joins them with a newline.
	/// </summary>
	private static string Coordinate(string resourcePath, string metricKey)
		=> resourcePath?.Trim() + "\n" + metricKey?.Trim();

	private static string StateKey(string id) => $"count:{id}";
}
