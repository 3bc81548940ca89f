/*
 * Turns a MonitorCondition into a delegate that, on each call, reads a live value and evaluates it
 * with MonitorConditionEvaluator. The value comes from a variable, a DI/DO/AI/AO endpoint or an
 * axis position. Binding resolves the source once and throws InvalidOperationException when the
 * kind is unsupported, the reference cannot be parsed or the needed service is null. The returned
 * delegates never throw apart from OperationCanceledException; read errors come back as an
 * unavailable ConditionOutcome. Each outcome carries display text naming the source and its value,
 * with numbers written to four decimals in invariant culture.
 */
using System.Globalization;
using BRAVANIA.Core.Models;
using BRAVANIA.Core.Rules.Parsing;
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Motion.Abstractions;
using BRAVANIA.Variable.Abstractions;

namespace Plugin.Platform.Safety.Monitoring;

/// <summary>
/// 还原请求需要再次读取实时条件，因此同一份 <see cref="MonitorCondition"/> 必须能重新绑定硬件读取器。
/// </summary>
internal sealed class MonitorConditionReader
{
    private readonly IHardwareHandleTable? _hardware;
    private readonly IEndpointDirectory? _endpoints;
    private readonly IVariableService? _variables;

    public MonitorConditionReader(
        IHardwareHandleTable? hardware,
        IEndpointDirectory? endpoints,
        IVariableService? variables)
    {
        _hardware = hardware;
        _endpoints = endpoints;
        _variables = variables;
    }

    /// <summary>
    /// Variable conditions are handled separately. A hardware reference is first tried as an
    /// endpoint key and otherwise must parse as an axis reference.
    /// </summary>
    public Func<ConditionOutcome> Bind(MonitorCondition condition)
    {
        ArgumentNullException.ThrowIfNull(condition);
        if (condition.Kind == MonitorConditionKind.Variable)
            return BindVariable(condition);

        if (condition.Kind != MonitorConditionKind.Hardware)
            throw new InvalidOperationException($"Unsupported condition kind: {condition.Kind}");

        var resourceRef = condition.Hardware?.Trim() ?? string.Empty;

        // 目录构建时写入长期引用，运行时必须回到同一资源身份重新取当前真实资源。
        if (MonitorRuleCatalogValidator.TryParseResourceKey(
                resourceRef, out var resourceKind, out var portKey))
        {
            if (_endpoints is null)
                throw new InvalidOperationException(
                    $"Hardware resource directory is not available: {resourceRef}");

            // The endpoint is looked up now and captured by the closure. Only the value read
            // happens on each call.
            switch (resourceKind)
            {
                case "DI":
                    var input = _endpoints.Di(portKey);
                    return () => ReadBool(condition, () => input.Read(), $"{input.Name} [{input.Key}]");
                case "DO":
                    var output = _endpoints.Do(portKey);
                    return () => ReadBool(condition, () => output.Read(), $"{output.Name} [{output.Key}]");
                case "AI":
                    var analogInput = _endpoints.Ai(portKey);
                    // Analog inputs are read through ReadMm, while analog outputs use Read.
                    return () => ReadNumber(condition, () => analogInput.ReadMm(), $"{analogInput.Name} [{analogInput.Key}]");
                case "AO":
                    var analogOutput = _endpoints.Ao(portKey);
                    return () => ReadNumber(condition, () => analogOutput.Read(), $"{analogOutput.Name} [{analogOutput.Key}]");
                default:
                    throw new InvalidOperationException($"Unsupported endpoint kind: {resourceRef}");
            }
        }

        // A missing hardware table and an unparsable axis reference both end binding with the same
        // exception.
        if (_hardware is null ||
            !MonitorRuleCatalogValidator.TryParseAxisRef(resourceRef, out var axisId))
            throw new InvalidOperationException($"Axis resource is not available: {resourceRef}");

        var axis = _hardware.GetAxis(axisId);
        return () => ReadNumber(condition, () => axis.PositionMm, $"{axis.Name} [{axis.Key}]");
    }

    private Func<ConditionOutcome> BindVariable(MonitorCondition condition)
    {
        var path = condition.VariablePath?.Trim() ?? string.Empty;
        // Checked at bind time, so a missing service or empty path fails binding instead of every
        // read.
        if (_variables is null || string.IsNullOrEmpty(path))
            throw new InvalidOperationException(
                $"Variable service or path is not available: {path}");

        return () =>
        {
            try
            {
                var snap = _variables.Get(path);
                // A missing variable is reported as unavailable rather than as not triggered.
                if (snap is not { } variable)
                    return ConditionOutcome.Unavailable($"变量缺失 ({path})");

                // Any type other than Bool or Enum is parsed as a number.
                switch (condition.VarType)
                {
                    case MonitorVarType.Bool:
                        if (!TryReadBool(variable.Value, out var b))
                            return ConditionOutcome.Unavailable($"变量不可解析为布尔值 ({path})");
                        return ConditionOutcome.Of(MonitorConditionEvaluator.EvaluateBool(condition, b), $"{path}={b}");

                    case MonitorVarType.Enum:
                        // A null value becomes empty text and is still evaluated.
                        var text = variable.Value?.ToString() ?? string.Empty;
                        return ConditionOutcome.Of(MonitorConditionEvaluator.EvaluateEnum(condition, text), $"{path}={text}");

                    default:
                        if (!ValueParser.TryToDouble(variable.Value, out var number))
                            return ConditionOutcome.Unavailable($"变量不可解析为数值 ({path})");
                        return ConditionOutcome.Of(MonitorConditionEvaluator.EvaluateNumber(condition, number), $"{path}={number.ToString("F4", CultureInfo.InvariantCulture)}");
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return ConditionOutcome.Unavailable($"变量读取失败 ({path}): {ex.Message}");
            }
        };
    }

    private static ConditionOutcome ReadBool(MonitorCondition condition, Func<bool> read, string display)
    {
        try
        {
            var value = read();
            return ConditionOutcome.Of(
                MonitorConditionEvaluator.EvaluateBool(condition, value),
                $"{display}={value}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return ConditionOutcome.Unavailable($"IO 通讯故障 ({display}): {ex.Message}");
        }
    }

    private static ConditionOutcome ReadNumber(MonitorCondition condition, Func<double> read, string display)
    {
        try
        {
            var value = read();
            return ConditionOutcome.Of(
                MonitorConditionEvaluator.EvaluateNumber(condition, value),
                $"{display}={value.ToString("F4", CultureInfo.InvariantCulture)}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return ConditionOutcome.Unavailable($"读取失败 ({display}): {ex.Message}");
        }
    }

    /// <summary>
    /// A bool is used as is. Other values are trimmed and compared case-insensitively: "1", "true",
    /// "yes" and "on" mean true, and "0", "false", "no" and "off" mean false. Anything else, such
    /// as "2" or null, returns false to signal an unparsable value.
    /// </summary>
    private static bool TryReadBool(object? value, out bool result)
    {
        if (value is bool typed)
        {
            result = typed;
            return true;
        }

        var text = Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim();
        if (string.Equals(text, "1", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(text, "true", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(text, "yes", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(text, "on", StringComparison.OrdinalIgnoreCase))
        {
            result = true;
            return true;
        }

        result = false;
        return string.Equals(text, "0", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(text, "false", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(text, "no", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(text, "off", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Available separates a failed read from a condition that is simply not triggered. Unavailable
/// results always have Triggered false and carry the reason in Failure.
/// </summary>
internal readonly record struct ConditionOutcome(
    bool Available,
    bool Triggered,
    string Text,
    string? Failure)
{
    public static ConditionOutcome Of(bool triggered, string text)
        => new(true, triggered, text, null);

    public static ConditionOutcome Unavailable(string failure)
        => new(false, false, string.Empty, failure);
}
