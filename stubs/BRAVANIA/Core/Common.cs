// Stand-in for small platform SDK namespaces that the Safety plug-in imports: alarm levels,
// catalog events, safety settings, the failure log gate, comparison operators, value parsing,
// security audit entries and resource selection.
using System.Globalization;

namespace BRAVANIA.Core.Enums
{
    public enum AlarmLevel { Minor, Warning, ActionRequired, Serious, Critical }
}

namespace BRAVANIA.Core.Events
{
    public sealed record MonitorRuleCatalogChangedEvent(string Source, int Count);

    public sealed record ConditionGroupsChangedEvent;
}

namespace BRAVANIA.Core.Cfg.Options
{
    public sealed class SafetySettings
    {
        public int? MonitorIntervalMs { get; set; }
        public int? EmergencyStopMonitorIntervalMs { get; set; }
    }
}

namespace BRAVANIA.Core.Diagnostics
{
    /// <summary>
    /// Throttles repeated failure logs per key: a failure is logged the first time and whenever its
    /// message changes; <see cref="Recovered"/> reports once that a gated failure has ended.
    /// </summary>
    public sealed class FailureLogGate
    {
        private readonly Dictionary<string, (string Message, int Suppressed)> _failures = new(StringComparer.Ordinal);

        public bool ShouldLog(string message, string key)
        {
            lock (_failures)
            {
                if (_failures.TryGetValue(key, out var failure) && failure.Message == message)
                {
                    _failures[key] = (message, failure.Suppressed + 1);
                    return false;
                }
                _failures[key] = (message, 0);
                return true;
            }
        }

        public bool Recovered(out int suppressed, string key)
        {
            lock (_failures)
            {
                suppressed = _failures.Remove(key, out var failure) ? failure.Suppressed : 0;
                return failure.Message is not null;
            }
        }
    }
}

namespace BRAVANIA.Core.Rules.Conditions
{
    public enum ComparisonOperator { Equal, NotEqual, GreaterThan, GreaterThanOrEqual, LessThan, LessThanOrEqual }
}

namespace BRAVANIA.Core.Rules.Parsing
{
    public static class ValueParser
    {
        public static bool TryToDouble(object? value, out double result)
        {
            switch (value)
            {
                case null:
                    result = 0;
                    return false;
                case bool flag:
                    result = flag ? 1 : 0;
                    return true;
                case string text:
                    return double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result);
                case IConvertible convertible:
                    try
                    {
                        result = convertible.ToDouble(CultureInfo.InvariantCulture);
                        return true;
                    }
                    catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
                    {
                        result = 0;
                        return false;
                    }
                default:
                    return double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out result);
            }
        }

        public static bool ParseBool(object? value, bool fallback)
        {
            if (value is bool flag) return flag;
            if (value is not string && TryToDouble(value, out var number)) return number != 0;
            return (value as string)?.Trim().ToLowerInvariant() switch
            {
                "true" or "1" or "yes" or "on" => true,
                "false" or "0" or "no" or "off" => false,
                _ => fallback
            };
        }
    }
}

namespace BRAVANIA.Core.Security
{
    public enum AuditResult { Success, Failed, Denied }

    public sealed record SecurityUser(string Username);

    public sealed class SecurityAuditEntry
    {
        public string Action { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public AuditResult Result { get; set; }
        public string? Detail { get; set; }
        public string? Justification { get; set; }
    }
}

namespace BRAVANIA.Core.Resources
{
    public interface IResourceSelectionService
    {
        /// <summary>Null when the operator cancels.</summary>
        ResourceSelectionResult? Select(ResourceSelectionRequest request);
    }

    public sealed record ResourceSelectionResult(ResourceSelectionItem? SelectedItem);

    public sealed class ResourceSelectionRequest
    {
        public string Title { get; set; } = string.Empty;
        public bool AllowEmpty { get; set; }
        public IReadOnlyList<ResourceSelectionItem> Items { get; set; } = Array.Empty<ResourceSelectionItem>();
        public IReadOnlyList<string> CurrentPaths { get; set; } = Array.Empty<string>();
    }

    public sealed class ResourceSelectionItem
    {
        public string Path { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string SourceId { get; set; } = string.Empty;
        public string SourceDisplayName { get; set; } = string.Empty;
        public string TypeId { get; set; } = string.Empty;
        public string TypeDisplayName { get; set; } = string.Empty;
        public bool IsMissing { get; set; }
    }
}
