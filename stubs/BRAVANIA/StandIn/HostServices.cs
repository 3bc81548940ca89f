// Stand-ins for the host's own services, which the platform hands to its plug-ins: log, alarms,
// variables, JSON storage, storage paths, the machine definition file, security and audit,
// dialogs and localization. Each keeps real state; the example host and the tests share them.
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Core.Models;
using BRAVANIA.Core.Security;
using BRAVANIA.Machine.Configuration;
using BRAVANIA.UI.Foundation.Dialogs;
using BRAVANIA.UI.Foundation.Localization;
using BRAVANIA.Variable.Abstractions;
using BRAVANIA.Variable.Models;
using Prism.Dialogs;

namespace BRAVANIA.StandIn;

/// <summary>Writes to the console and keeps every line.</summary>
public sealed class ConsoleLogService : ILogService
{
    public ConcurrentQueue<string> Lines { get; } = new();

    public void Debug(string message) => Write("DEBUG", message);
    public void Info(string message) => Write("INFO", message);
    public void Warn(string message) => Write("WARN", message);
    public void Error(string message, Exception? exception = null)
        => Write("ERROR", exception is null ? message : message + " | " + exception.Message);

    private void Write(string level, string message)
    {
        var line = $"{level} {message}";
        Lines.Enqueue(line);
        Console.WriteLine(line);
    }
}

/// <summary>Keeps the active alarms by id: raise adds or updates, clear removes.</summary>
public sealed class AlarmSystem : IAlarmSystem
{
    public ConcurrentDictionary<string, AlarmRaiseRequest> Active { get; } = new(StringComparer.OrdinalIgnoreCase);

    public void Raise(AlarmRaiseRequest request) => Active[request.AlarmId] = request;

    public bool Clear(string alarmId, AlarmOperationContext context)
    {
        Active.TryRemove(alarmId, out _);
        return true;
    }
}

/// <summary>The variable table: definitions, values and owned prefixes.</summary>
public sealed class VariableTable : IVariableService, IVariableEditor
{
    private readonly ConcurrentDictionary<string, VariableDef> _definitions = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, VariableSnapshot> _values = new(StringComparer.OrdinalIgnoreCase);

    public ConcurrentDictionary<string, string> Prefixes { get; } = new(StringComparer.OrdinalIgnoreCase);

    public VariableSnapshot? Get(string path) => _values.GetValueOrDefault(path);

    public IReadOnlyList<VariableSnapshot> GetAll() => _values.Values.OrderBy(v => v.Path, StringComparer.OrdinalIgnoreCase).ToArray();

    public VariableDef? GetDef(string path) => _definitions.GetValueOrDefault(path);

    public void SetRaw(string path, object? value, VarQuality quality, WriteOrigin origin)
        => _values[path] = new VariableSnapshot(path, value, quality);

    public void Register(VariableDef definition)
    {
        if (!_definitions.TryAdd(definition.Path, definition))
            throw new InvalidOperationException($"Variable already registered: {definition.Path}");
        _values.TryAdd(definition.Path, new VariableSnapshot(definition.Path, definition.DefaultValue, VarQuality.Good));
    }

    public void RegisterPrefix(string prefix, string ownerId) => Prefixes[prefix] = ownerId;
}

/// <summary>JSON files written to a temporary file first, then moved over the target.</summary>
public sealed class JsonFileStore : IJsonStore
{
    public T? ReadOrDefault<T>(string path)
        => File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), MachineDefinition.JsonOptions) : default;

    public void WriteAtomic<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(value, MachineDefinition.JsonOptions));
        File.Move(temporary, path, overwrite: true);
    }
}

/// <summary>State files under <c>{baseFolder}/state</c>.</summary>
public sealed class StoragePathService(string baseFolder) : IStoragePathService
{
    public string GetStatePath(params string[] segments) => Path.Combine([baseFolder, "state", .. segments]);
}

/// <summary>
/// The machine definition file: one JSON object of sections. The active definition and the
/// editable document are the same file; its content hash is the SHA-256 of its bytes.
/// </summary>
public sealed class MachineDefinitionFile(string path) : IActiveMachineDefinition, IMachineDocument
{
    private readonly object _gate = new();

    public string FilePath { get; } = path;

    public MachineDefinitionVersion Version
    {
        get
        {
            lock (_gate)
                return new(File.Exists(FilePath) ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(FilePath))) : string.Empty);
        }
    }

    public MachineDefinition Capture()
    {
        lock (_gate)
            return new(File.Exists(FilePath) ? JsonNode.Parse(File.ReadAllText(FilePath))!.AsObject() : new JsonObject());
    }

    public MachineDefinitionEdit BeginEdit() => new(Capture());

    public void Save(MachineDefinitionEdit edit)
    {
        lock (_gate)
            File.WriteAllText(FilePath, edit.Definition.Sections.ToJsonString(MachineDefinition.JsonOptions));
    }
}

/// <summary>A current user and the permissions it holds.</summary>
public sealed class SecurityService : ISecurityService
{
    public SecurityUser? CurrentUser { get; set; }

    public HashSet<string> Permissions { get; } = new(StringComparer.Ordinal);

    public bool HasPermission(string permission) => CurrentUser is not null && Permissions.Contains(permission);
}

public sealed class SecurityAuditLog : ISecurityAuditService
{
    public ConcurrentQueue<SecurityAuditEntry> Entries { get; } = new();

    public void Log(SecurityAuditEntry entry) => Entries.Enqueue(entry);
}

/// <summary>Answers each dialog with the button that the caller set for its name (Cancel when none), and records what was shown.</summary>
public sealed class ScriptedDialogService : IDialogService
{
    public Dictionary<string, ButtonResult> Answers { get; } = new(StringComparer.Ordinal);

    public string? Justification { get; set; }

    public List<string> Shown { get; } = new();

    public void ShowDialog(string name, DialogParameters parameters, Action<IDialogResult> callback)
    {
        Shown.Add(name);
        var result = new DialogResult(Answers.GetValueOrDefault(name, ButtonResult.Cancel));
        if (name == DialogNames.Justification) result.Parameters[DialogNames.JustificationText] = Justification;
        callback(result);
    }
}

/// <summary>Records the resource providers that plug-ins register.</summary>
public sealed class LocalizationService : ILocalizationService
{
    public ConcurrentDictionary<string, Assembly> Providers { get; } = new();

    public void RegisterResourceProviders(string name, Assembly assembly) => Providers[name] = assembly;
}
