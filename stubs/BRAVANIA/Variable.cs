// Stand-in for the platform SDK's variable contracts (BRAVANIA.Variable.*).
using BRAVANIA.Variable.Models;

namespace BRAVANIA.Variable.Models
{
    public enum VarType { Bool, Int, Float, Double, Enum, String }

    public enum VarSource { Internal, Software }

    public enum VarAccess { R, Public }

    public enum VariableKind { Value, Property }

    public enum VarQuality { Bad, Good }

    public sealed record WriteOrigin(string Source);

    public sealed record VariableSnapshot(string Path, object? Value, VarQuality Quality);

    public sealed class VariableDef
    {
        public string Path { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public VarType Type { get; set; }
        public object? DefaultValue { get; set; }
        public VarSource Source { get; set; }
        public VarAccess Access { get; set; }
        public string Remarks { get; set; } = string.Empty;
        public VariableKind Kind { get; set; }
    }

    public static class VariablePath
    {
        /// <summary>The last segment of a '/'-separated path.</summary>
        public static string ExtractLeaf(string path)
        {
            var trimmed = path.TrimEnd('/');
            return trimmed[(trimmed.LastIndexOf('/') + 1)..];
        }
    }
}

namespace BRAVANIA.Variable.Abstractions
{
    public interface IVariableService
    {
        VariableSnapshot? Get(string path);
        IReadOnlyList<VariableSnapshot> GetAll();
        VariableDef? GetDef(string path);
        void SetRaw(string path, object? value, VarQuality quality, WriteOrigin origin);
    }

    public interface IVariableEditor
    {
        /// <summary>Throws <see cref="InvalidOperationException"/> for a path already registered.</summary>
        void Register(VariableDef definition);
        void RegisterPrefix(string prefix, string ownerId);
    }
}
