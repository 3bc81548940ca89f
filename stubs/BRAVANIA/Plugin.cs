// Stand-in for the platform SDK's plug-in contracts (BRAVANIA.Plugin.SDK.*): runtime participants,
// registration helpers and markers, navigation and settings definitions, configuration-step status,
// configuration snapshots and the resource context panel.
using Microsoft.Extensions.DependencyInjection;

namespace BRAVANIA.Plugin.SDK
{
    public enum RuntimeCriticality { Optional, Critical }

    public sealed record RuntimeParticipantDescriptor(
        string Id, string DisplayName, RuntimeCriticality Criticality, IReadOnlyList<string> DependsOn);

    /// <summary>A plug-in part whose lifecycle the host drives.</summary>
    public interface IBravaniaRuntimeParticipant
    {
        RuntimeParticipantDescriptor Descriptor { get; }
        Task InitializeAsync(CancellationToken ct);
        Task StartAsync(CancellationToken ct);
        Task OnApplicationReadyAsync(CancellationToken ct);
        Task StopAsync(CancellationToken ct);
    }
}

namespace BRAVANIA.Plugin.SDK.Registration
{
    /// <summary>Marks a type the host may register as a singleton (a marker only).</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SingletonAttribute : Attribute { }

    /// <summary>Marks a type the host may register as a singleton of <typeparamref name="TService"/> (a marker only).</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class SingletonAttribute<TService> : Attribute { }

    /// <summary>Marks a module the host loads by itself (a marker only).</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AutoRegisterAttribute : Attribute { }

    public static class ServiceCollectionAliasExtensions
    {
        /// <summary>Makes <typeparamref name="TService"/> resolve the singleton of <typeparamref name="TImplementation"/>.</summary>
        public static IServiceCollection AddSingletonAlias<TService, TImplementation>(this IServiceCollection services)
            where TService : class
            where TImplementation : class, TService
            => services.AddSingleton<TService>(provider => provider.GetRequiredService<TImplementation>());
    }
}

namespace BRAVANIA.Plugin.SDK.Navigation
{
    public sealed class WorkspaceTaskDefinition
    {
        public string TaskId { get; init; } = string.Empty;
        public string WorkspaceId { get; init; } = string.Empty;
        public string ViewId { get; init; } = string.Empty;
        public string DefaultIntent { get; init; } = string.Empty;
        public string TextKey { get; init; } = string.Empty;
        public string Icon { get; init; } = string.Empty;
        public int Order { get; init; }
    }

    public sealed class SettingViewDef
    {
        public string SettingId { get; init; } = string.Empty;
        public string SettingName { get; init; } = string.Empty;
        public string Icon { get; init; } = string.Empty;
        public int Order { get; init; }
        public string SectionId { get; init; } = string.Empty;
        public BRAVANIA.Equipment.Operation.OperationMode MinOperationMode { get; init; }
    }

    /// <summary>A settings page as the host's settings screen lists it: its definition and how to create its view.</summary>
    public sealed record SettingViewRegistration(SettingViewDef Definition, Func<IServiceProvider, object> ViewFactory);

    public static class SettingViewServiceCollectionExtensions
    {
        public static IServiceCollection RegisterSettingView(this IServiceCollection services,
            SettingViewDef definition, Func<IServiceProvider, object> viewFactory)
            => services.AddSingleton(new SettingViewRegistration(definition, viewFactory));
    }
}

namespace BRAVANIA.Plugin.SDK.CfgCenter
{
    public sealed record CfgStepStatusResult(string StepId, bool IsConfigured, int Count)
    {
        public static CfgStepStatusResult Configured(string stepId, int count) => new(stepId, true, count);

        public static CfgStepStatusResult NotConfigured(string stepId) => new(stepId, false, 0);
    }

    public interface ICfgStepStatusProvider
    {
        IReadOnlyCollection<string> StepIds { get; }
        CfgStepStatusResult GetStatus(string stepId);
    }
}

namespace BRAVANIA.Plugin.SDK.Behavior
{
    public enum ConfigurationSnapshotDomain { Safety }

    public sealed record ConfigurationSnapshotRef(ConfigurationSnapshotDomain Domain, string Id, string ContentHash, string SchemaVersion);

    public sealed record ConfigurationSnapshotCandidate(ConfigurationSnapshotRef Ref, IReadOnlyList<string> Dependencies);

    public interface IConfigurationSnapshotProvider
    {
        ConfigurationSnapshotDomain Domain { get; }
        ConfigurationSnapshotCandidate Capture();
    }
}

namespace BRAVANIA.Plugin.SDK.ResourceContext
{
    public interface IResourceContextPanelService
    {
        bool CanOpen(string key, string kind);
        void Open(string key, string kind, object? parameter, object? owner);
    }
}
