/*
 * Decides whether one monitor condition is hit by a value the caller has already read, as a bool,
 * an enum text or a number, and folds the results for a rule's conditions by its match mode. The
 * class keeps no state, so callers evaluate each condition first and then pass the list of results
 * to Combine.
 */
using BRAVANIA.Core.Models;
using BRAVANIA.Core.Rules.Conditions;

namespace Plugin.Platform.Safety.Monitoring;

/// <summary>
/// 单条条件的判定与多条条件的组合：监控宿主、条件读取器与命令预检规则共用。
/// </summary>
internal static class MonitorConditionEvaluator
{
    /// <summary>All：至少一条且全部命中；Any：任一命中。</summary>
    public static bool Combine(SafetyConditionMatchMode mode, IReadOnlyCollection<bool> triggers)
        => mode == SafetyConditionMatchMode.All
            ? triggers.Count > 0 && triggers.All(triggered => triggered)
            : triggers.Any(triggered => triggered);

    /// <summary>布尔量等于 TriggerState 即命中。</summary>
    public static bool EvaluateBool(MonitorCondition c, bool value) => value == c.TriggerState;

    /// <summary>枚举文本与 ExpectedValue 比较；NotEqual 取反，其他运算符按 Equal。</summary>
    public static bool EvaluateEnum(MonitorCondition c, string text)
    {
        // A null on either side counts as null, and spaces and letter case are ignored, so " On "
        // matches "on".
        var equal = string.Equals(text?.Trim(), c.ExpectedValue?.Trim(), StringComparison.OrdinalIgnoreCase);
        return c.Operator == ComparisonOperator.NotEqual ? !equal : equal;
    }

    /// <summary>
    /// UseRange：落在 [Min, Max] 内命中（RangeOutside 时落在区间外命中）；否则按 Operator 与 Operand
    /// 比较，相差不超过 Precision 视为相等。
    /// </summary>
    public static bool EvaluateNumber(MonitorCondition c, double value)
    {
        if (c.UseRange)
        {
            // Both bounds are inclusive. If Min is above Max, no value is inside, so RangeOutside
            // then always hits.
            var inside = value >= c.Min && value <= c.Max;
            return c.RangeOutside ? !inside : inside;
        }

        // A negative Precision counts as zero. Example: with Operand 10 and Precision 0.5, a value
        // of 10.3 counts as equal, so GreaterThan fails but GreaterThanOrEqual passes. A value of
        // 10.6 passes both.
        var equal = Math.Abs(value - c.Operand) <= Math.Max(0d, c.Precision);
        return c.Operator switch
        {
            ComparisonOperator.NotEqual => !equal,
            ComparisonOperator.GreaterThan => value > c.Operand && !equal,
            ComparisonOperator.GreaterThanOrEqual => value > c.Operand || equal,
            ComparisonOperator.LessThan => value < c.Operand && !equal,
            ComparisonOperator.LessThanOrEqual => value < c.Operand || equal,
            _ => equal
        };
    }
}
