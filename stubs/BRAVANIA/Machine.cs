// Stand-in for the platform SDK's machine definition contracts (BRAVANIA.Machine.Configuration):
// a definition is a set of named JSON sections, read and written as typed objects (enums as names).
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace BRAVANIA.Machine.Configuration;

public sealed class MachineDefinition
{
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public MachineDefinition(JsonObject sections) => Sections = sections;

    public JsonObject Sections { get; }

    /// <summary>A missing section gives a new <typeparamref name="T"/>.</summary>
    public T GetSection<T>(string name) where T : new()
        => Sections[name] is { } node ? node.Deserialize<T>(JsonOptions) ?? new T() : new T();

    public void SetSection<T>(string name, T value)
        => Sections[name] = JsonSerializer.SerializeToNode(value, JsonOptions);
}

public sealed record MachineDefinitionVersion(string ContentHash);

public sealed class MachineDefinitionEdit
{
    public MachineDefinitionEdit(MachineDefinition definition) => Definition = definition;

    public MachineDefinition Definition { get; }
}

public interface IActiveMachineDefinition
{
    MachineDefinitionVersion Version { get; }
    MachineDefinition Capture();
}

public interface IMachineDocument
{
    MachineDefinitionEdit BeginEdit();
    void Save(MachineDefinitionEdit edit);
}
