/*
 * Holds one monitor rule, its host context and a single alarm id derived from the rule id, and
 * gives subclasses a per-tick `TickAsync` to implement plus an overridable `Shutdown`. The helpers
 * pick the alarm level and message through fallback chains and raise or clear that one alarm
 * through `Ctx.Alarms`. When no alarm service is registered, raising does nothing and clearing
 * counts as done.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BRAVANIA.Core.Enums;
using BRAVANIA.Core.Models;

namespace Plugin.Platform.Safety.Monitoring;

/// <summary>
/// 单条规则的判定策略基类：编排器（<see cref="MonitorRuleHostService"/>）只负责调度，
/// 具体判定逻辑（触发条件、延迟、恢复条件、副作用）由子类实现。
/// </summary>
internal abstract class MonitorRuleEvaluatorBase
{
    protected MonitorRuleEvaluatorBase(MonitorRule rule, MonitorHostContext ctx)
    {
        Rule = rule;
        Ctx = ctx;
        // Computed once, so every raise and clear from this evaluator targets the same alarm id.
        AlarmId = MonitorAlarmIds.For(rule.Id);
    }

    /// <summary>本评估器负责的规则。</summary>
    public MonitorRule Rule { get; }

    protected MonitorHostContext Ctx { get; }

    /// <summary>监控报警的稳定 AlarmId（<see cref="MonitorAlarmIds.For(string)"/>）。</summary>
    public string AlarmId { get; }

    /// <summary>该条规则的安全处置是否提升到急停闭锁（Emergency）。</summary>
    public bool IsEmergency => Rule.Safety?.Decision == SafetyDecision.Emergency;

    /// <summary>执行一拍判定。</summary>
    public abstract Task TickAsync(DateTime now, System.Threading.CancellationToken ct);

    /// <summary>
    /// 停止监控时收尾（默认实现清除本评估器的监控报警）。
    /// </summary>
    public virtual void Shutdown(DateTime now)
    {
        // Unlike `TryClearAlarm`, the result of `Clear` is ignored here, and a null alarm service
        // makes this a no-op.
        Ctx.Alarms?.Clear(AlarmId, new AlarmOperationContext { Reason = "RuleStop", Time = now });
    }

    // ---- 公共工具 ------------------------------------------------------

    /// <summary>清除本评估器的监控报警；报警服务没登记（null）时视为已清除。</summary>
    protected bool TryClearAlarm(string reason, DateTime now)
        => Ctx.Alarms is null
           || Ctx.Alarms.Clear(AlarmId, new AlarmOperationContext { Reason = reason, Time = now });

    /// <summary>报警级别：优先取规则报警级别，否则按安全处置推导，都没有时默认 Minor。</summary>
    protected AlarmLevel ResolveLevel()
    {
        var alarm = Rule.Alarm;
        // `Rule.Alarm` wins even when `Safety` is also set. A rule with no `Alarm` but an
        // Emergency decision gets its level from `MapDecisionToAlarmLevel`.
        return alarm is not null
            ? alarm.Level
            : Rule.Safety is not null
                ? MonitorReactionLevels.MapDecisionToAlarmLevel(Rule.Safety.Decision)
                : AlarmLevel.Minor;
    }

    /// <summary>报警文案：校验失败文案 > 规则报警文案 > 规则安全文案 > 默认文案。</summary>
    protected string ResolveMessage(string? failure, string defaultText)
        => !string.IsNullOrWhiteSpace(failure) ? failure
            : !string.IsNullOrWhiteSpace(Rule.Alarm?.Message) ? Rule.Alarm!.Message!
            : !string.IsNullOrWhiteSpace(Rule.Safety?.Message) ? Rule.Safety!.Message!
            : defaultText;

    /// <summary>按规则填充 payload 并发出监控报警（报警服务未登记时视为无操作）。</summary>
    protected void RaiseMonitorAlarm(AlarmLevel level, string code, string message, DateTime now,
        Dictionary<string, object> payload)
    {
        // These indexer writes overwrite any same-named keys that the caller put in `payload`, and
        // they change the caller's dictionary itself.
        payload["ruleId"] = Rule.Id;
        payload["ImagePath"] = Rule.ImagePath ?? string.Empty;
        if (Rule.Safety is not null)
        {
            payload["decision"] = Rule.Safety.Decision.ToString();
        }

        // The rule id goes into `Source` as well as the payload, so the source of the alarm
        // identifies the rule.
        Ctx.Alarms?.Raise(new AlarmRaiseRequest
        {
            AlarmId = AlarmId,
            Category = MonitorHostContext.Category,
            Level = level,
            Source = new AlarmSource(MonitorHostContext.HostPluginId, MonitorHostContext.Category, Rule.Id),
            Message = new AlarmMessage(code, message),
            Payload = payload,
            OccurredTime = now
        });
    }
}
