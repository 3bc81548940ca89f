/*
 * Holds two evaluators. The first reads the equipment state machine each tick, raises one alarm
 * per Aborted episode and clears it in any other state. The second turns a boolean reading into a
 * debounced alarm with an optional safety reaction. Skipped or IO-fault readings reset the
 * debounce timer. A triggered reading waits `DelayMs` and then activates the rule through the
 * latch, the alarm and the safety reaction. A false reading clears the alarm unless the emergency
 * latch is still active. A safety reaction can outlast a tick; it is kept in `_safetyReaction`,
 * and a later tick picks up its result.
 */
using System;
using System.Collections.Generic;
using BRAVANIA.Core.Enums;
using BRAVANIA.Core.Models;

using BRAVANIA.Safety.Abstractions;

namespace Plugin.Platform.Safety.Monitoring;

/// <summary>
/// 整机监控规则的具体判定策略：各评估器负责各自规则的判定算法与副作用形态，
/// 编排器（<see cref="MonitorRuleHostService"/>）只负责读取、分发与公共设施。
/// </summary>
internal sealed class EquipmentNotResetEvaluator : MonitorRuleEvaluatorBase
{
    /// <summary>
    /// Used as the rule id, so the alarm id of this evaluator is derived from this constant.
    /// </summary>
    public const string RuleId = "Equipment.NotReset";

    /// <summary>
    /// Builds its own fixed rule with a Minor alarm and no `Safety`, so `IsEmergency` is false and
    /// no latch is involved.
    /// </summary>
    public EquipmentNotResetEvaluator(MonitorHostContext ctx)
        : base(new MonitorRule
        {
            Id = RuleId,
            Name = "设备未复位",
            Scope = MonitorRuleScope.Equipment,
            Alarm = new AlarmReaction { Level = AlarmLevel.Minor }
        }, ctx)
    {
    }

    public override System.Threading.Tasks.Task TickAsync(DateTime now, System.Threading.CancellationToken ct)
    {
        // 状态只读取用于报警表达，不反向接管 EquipmentStateMachine 的安全边界。
        BRAVANIA.Equipment.States.EquipmentState state;
        try
        {
            // A null `DeviceTree` falls back to Boot, which is not Aborted, so the alarm is
            // cleared and the episode ends.
            state = Ctx.DeviceTree?.Current.StateMachine.CurrentState
                ?? BRAVANIA.Equipment.States.EquipmentState.Boot;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any read failure other than cancellation skips the tick and leaves the alarm and the
            // episode unchanged.
            return System.Threading.Tasks.Task.CompletedTask;
        }

        if (state == BRAVANIA.Equipment.States.EquipmentState.Aborted)
        {
            // The alarm is raised only when the context's episode gate opens, so repeated Aborted
            // ticks do not raise it again while the episode continues.
            if (Ctx.TryBeginEquipmentNotResetEpisode())
            {
                RaiseMonitorAlarm(AlarmLevel.Minor, "EQUIPMENT_NOT_RESET",
                    "整机本次启动尚未完成复位，禁止进入 Idle 和生产运行；请执行整机复位。", now,
                    new Dictionary<string, object> { ["state"] = state.ToString() });
            }
        }
        else
        {
            // The result of the clear is ignored and the episode ends regardless, so the next
            // Aborted state raises the alarm again.
            TryClearAlarm("EquipmentNotAborted", now);
            Ctx.EndEquipmentNotResetEpisode();
        }

        return System.Threading.Tasks.Task.CompletedTask;
    }
}

internal sealed class BinaryRuleEvaluator : MonitorRuleEvaluatorBase
{
    private readonly Func<TriggerReading> _read;
    private readonly string _defaultMessage;

    // 状态
    private DateTime? _pendingSince;
    /// <summary>
    /// True only once an activation has fully succeeded, including a safety reaction that reported
    /// success.
    /// </summary>
    private bool _active;
    /// <summary>
    /// Set whenever a triggered alarm is raised, even if activation then fails, so a false
    /// condition still clears that alarm.
    /// </summary>
    private bool _alarmRaised;
    private bool _ioFaultRaised;

    public BinaryRuleEvaluator(MonitorRule rule, MonitorHostContext ctx,
        Func<TriggerReading> read, string defaultMessage)
        : base(rule, ctx)
    {
        _read = read;
        _defaultMessage = defaultMessage;
    }

    /// <summary>
    /// Rules with `Safety` activate on the first triggered tick. Otherwise the alarm delay is
    /// clamped to zero or above, so -50 becomes 0.
    /// </summary>
    private int DelayMs => Rule.Safety is not null ? 0 : Math.Max(0, Rule.Alarm?.DelayMs ?? 0);

    // 安全处置跨拍：null = 无进行中任务；未完成时只跳过本拍判定，
    // 不阻塞判定拍——完成后下一拍据结果更新激活状态
    private System.Threading.Tasks.Task<bool>? _safetyReaction;

    public override async System.Threading.Tasks.Task TickAsync(DateTime now, System.Threading.CancellationToken ct)
    {
        // While a reaction is still running, the whole tick is skipped, reading included. Once it
        // completes, its result becomes `_active`, so a failed reaction leaves the rule inactive
        // and the next triggered tick retries.
        var inflight = _safetyReaction;
        if (inflight is not null)
        {
            if (!inflight.IsCompleted) return;
            _safetyReaction = null;
            _active = await inflight.ConfigureAwait(false);
        }

        var reading = _read();

        if (reading.Skipped)
        {
            // A skipped reading restarts the delay window.
            _pendingSince = null;
            return;
        }

        if (reading.IoFaultMessage is not null)
        {
            // Raised again on every tick the fault persists. The main alarm and `_active` are left
            // unchanged.
            RaiseIoFault(reading.IoFaultMessage, now);
            _pendingSince = null;
            return;
        }

        // The flag stays set when `Clear` returns false, so the clear is retried on the next good
        // reading.
        if (_ioFaultRaised
            && (Ctx.Alarms is null
                || Ctx.Alarms.Clear(MonitorAlarmIds.IoFaultFor(Rule.Id), new AlarmOperationContext { Reason = "IoRecovered", Time = now })))
        {
            _ioFaultRaised = false;
        }

        if (reading.Triggered)
        {
            if (_active)
            {
                // 活跃期间持续刷新急停锁存并重发报警。
                if (IsEmergency)
                {
                    Ctx.Latch?.Activate();
                }

                RaiseTriggeredAlarm(reading, now);
                return;
            }

            // The window starts at the first triggered tick. With `DelayMs` 500 and a start at
            // t=0, a tick at t=300 returns and a tick at t=500 activates.
            _pendingSince ??= now;
            if ((now - _pendingSince.Value).TotalMilliseconds < DelayMs)
            {
                return;
            }

            // `_pendingSince` is not reset here, so after a failed activation the next triggered
            // tick is already past the delay and retries at once.
            await ActivateAsync(reading, now, ct).ConfigureAwait(false);
            return;
        }

        _pendingSince = null;
        // An activation that failed after raising the alarm leaves the rule inactive; its alarm is
        // still cleared below once the condition is gone.
        if (!_active && !_alarmRaised)
        {
            return;
        }

        // `_active` stays true here, so the alarm remains until the latch is released and a later
        // false tick clears it.
        if (IsEmergency && Ctx.Latch?.IsActive is true)
        {
            // 急停锁存仍生效时，条件消失不自动清除报警，只发出待复位提醒。
            Ctx.TryPublishLatchReleasePrompt();
            return;
        }

        // The flags are reset only when the clear succeeds, so a failed clear is retried on the
        // next false tick.
        if (TryClearAlarm("ConditionFalse", now))
        {
            _active = false;
            _alarmRaised = false;
        }
    }

    public override void Shutdown(DateTime now)
    {
        // The base `Shutdown` clears only the main alarm, so the IO-fault alarm is cleared here.
        if (_ioFaultRaised)
        {
            Ctx.Alarms?.Clear(MonitorAlarmIds.IoFaultFor(Rule.Id), new AlarmOperationContext { Reason = "RuleStop", Time = now });
        }

        base.Shutdown(now);
    }

    // ---- 条件首次成立：急停锁存 → 报警 → 安全处置 -----------------------

    private async System.Threading.Tasks.Task ActivateAsync(TriggerReading reading, DateTime now, System.Threading.CancellationToken ct)
    {
        // 急停规则优先进行非阻塞静默锁存：不等待设备层异步停止、不依赖报警成功。
        if (IsEmergency)
        {
            Ctx.Latch?.Activate();
        }

        var message = ResolveMessage(reading.Failure, _defaultMessage);

        // A non-emergency rule raises its alarm before the reaction. An emergency rule raises it
        // only after the reaction settles or fails.
        if (!IsEmergency)
        {
            RaiseTriggeredAlarm(reading, now);
        }

        if (Rule.Safety is not null)
        {
            // Without an equipment system the rule stays inactive, and `_pendingSince` is kept, so
            // the next triggered tick retries.
            if (Ctx.Equipment is null)
            {
                if (IsEmergency) RaiseTriggeredAlarm(reading, now);
                Ctx.Logger.Warn($"[MonitorRuleHost] 安全处置不可用 rule={Rule.Id}：IEquipmentSystem 未注册，下轮重试");
                return; // 未生效：下轮条件仍成立会重试
            }

            var result = CreateSafetyResult(Rule.Safety.Decision, message, Rule.Id, reading.CurrentText);
            _safetyReaction = ApplySafetyReactionAsync(result, ct);
            // An unfinished reaction leaves `_active` false, and the start of a later tick applies
            // its result.
            if (!_safetyReaction.IsCompleted) return;
            var succeeded = await _safetyReaction.ConfigureAwait(false);
            _safetyReaction = null;
            if (!succeeded)
            {
                if (IsEmergency) RaiseTriggeredAlarm(reading, now);
                return; // 未生效：等待处置完成后，下一拍仍触发时自动重试
            }
        }
        if (IsEmergency)
        {
            RaiseTriggeredAlarm(reading, now);
        }

        _active = true;
    }

    private async System.Threading.Tasks.Task<bool> ApplySafetyReactionAsync(SafetyCheckResult result,
        System.Threading.CancellationToken ct)
    {
        try
        {
            // Not null here because `ActivateAsync` checks `Equipment` before starting the
            // reaction.
            await Ctx.Equipment!.ApplySafetyViolationAsync(result, ct).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of this token is treated quietly. Any other
            // `OperationCanceledException` falls through to the logging branch.
            return false;
        }
        catch (Exception ex)
        {
            Ctx.Logger.Warn($"[MonitorRuleHost] 安全处置失败 rule={Rule.Id}，下轮重试: {ex.Message}");
            return false;
        }
    }

    // ---- 报警 ---------------------------------------------------------

    private string RaiseTriggeredAlarm(TriggerReading reading, DateTime now)
    {
        var message = ResolveMessage(reading.Failure, _defaultMessage);

        // Set even when no alarm service is registered, and a null service also counts as a
        // successful clear.
        _alarmRaised = true;
        RaiseMonitorAlarm(ResolveLevel(), Rule.Safety is not null ? "SAFETY_VIOLATION" : "MONITOR_TRIGGERED",
            message, now, new Dictionary<string, object>
            {
                ["current"] = reading.CurrentText ?? string.Empty
            });

        return message;
    }

    private void RaiseIoFault(string message, DateTime now)
    {
        // Set even without an alarm service, and the clear at the top of `TickAsync` then treats a
        // null service as cleared.
        _ioFaultRaised = true;
        Ctx.Alarms?.Raise(new AlarmRaiseRequest
        {
            AlarmId = MonitorAlarmIds.IoFaultFor(Rule.Id),
            Category = MonitorHostContext.Category,
            Level = AlarmLevel.Serious,
            Source = new AlarmSource(MonitorHostContext.HostPluginId, MonitorHostContext.Category, Rule.Id),
            Message = new AlarmMessage("MONITOR_IO_READ_FAILED", message),
            Payload = new Dictionary<string, object> { ["ruleId"] = Rule.Id },
            OccurredTime = now
        });
    }

    /// <summary>
    /// Any decision without its own branch maps to `Blocked`.
    /// </summary>
    private static SafetyCheckResult CreateSafetyResult(SafetyDecision decision, string message, string ruleId,
        string currentValue) => decision switch
        {
            SafetyDecision.Pause => SafetyCheckResult.Pause(message, ruleId, currentValue),
            SafetyDecision.Stop => SafetyCheckResult.Stop(message, ruleId, currentValue),
            SafetyDecision.Fault => SafetyCheckResult.Fault(message, ruleId, currentValue),
            SafetyDecision.Emergency => SafetyCheckResult.EmergencyStop(message, ruleId, currentValue),
            _ => SafetyCheckResult.Blocked(message, ruleId, currentValue)
        };
}
