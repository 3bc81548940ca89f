// Stand-in for the platform SDK's system-resource tree contracts (BRAVANIA.Resources.*).
namespace BRAVANIA.Resources.Models
{
    public enum ResourceNodeKind { Folder, Item }

    public sealed class SystemResourceNode
    {
        public string BrowseName { get; set; } = string.Empty;
        public ResourceNodeKind Kind { get; set; }
        public List<SystemResourceNode> Children { get; } = new();
        public List<ResourceVariable> Variables { get; } = new();
    }

    public sealed class ResourceVariable
    {
        public string Name { get; set; } = string.Empty;
        public string DataType { get; set; } = string.Empty;
        public bool IsReadOnly { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
    }
}

namespace BRAVANIA.Resources.Abstractions
{
    public interface ISystemResourceProvider
    {
        string Name { get; }
        void SubscribeResourcesChanged(Action handler);
        void UnsubscribeResourcesChanged(Action handler);
        Task<IReadOnlyList<BRAVANIA.Resources.Models.SystemResourceNode>> GetResourcesAsync(CancellationToken cancellationToken = default);
    }
}
