// Stand-in for the platform SDK's core contracts (BRAVANIA.Core.Abstractions): only the members
// that the Safety plug-in calls.
using BRAVANIA.Core.Models;
using BRAVANIA.Core.Security;

namespace BRAVANIA.Core.Abstractions;

public interface ILogService
{
    void Debug(string message);
    void Info(string message);
    void Warn(string message);
    void Error(string message, Exception? exception = null);
}

public interface IAlarmSystem
{
    void Raise(AlarmRaiseRequest request);
    bool Clear(string alarmId, AlarmOperationContext context);
}

public interface IMonitorRuleCatalog
{
    MonitorRuleCatalog Load();
}

public interface IConditionGroupCatalog
{
    IReadOnlyList<SafetyRuleOption> ListGroups();
}

public interface ISafetyRule : IDisposable
{
    string RuleId { get; }
    string DisplayName { get; }
    SafetyCheckType? CheckType { get; }
    Task StartAsync(CancellationToken ct);
    Task StopAsync(CancellationToken ct);
    SafetyCheckResult Evaluate(SafetyContext context, CancellationToken ct = default);
}

public interface ISafetySystem
{
    SafetyCheckResult Evaluate(SafetyContext context, CancellationToken ct = default);
    void RegisterRule(ISafetyRule rule);
    void UnregisterRule(string ruleId);
    IReadOnlyList<ISafetyRule> GetAllRules();
}

public interface IJsonStore
{
    /// <summary>Default when the file does not exist; an unreadable file throws.</summary>
    T? ReadOrDefault<T>(string path);
    void WriteAtomic<T>(string path, T value);
}

public interface IStoragePathService
{
    string GetStatePath(params string[] segments);
}

public interface ISecurityService
{
    SecurityUser? CurrentUser { get; }
    bool HasPermission(string permission);
}

public interface ISecurityAuditService
{
    void Log(SecurityAuditEntry entry);
}

public interface IFileDialogService
{
    string[]? ShowOpenFileDialog(string title, string filter);
}

public interface IUnsavedChangesTracker
{
    IDisposable Register(Func<bool> isDirty, Func<string> scopeName);
}
