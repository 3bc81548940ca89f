/*
 * Reports the safety configuration snapshot of the active machine definition, identified by its
 * content hash.
 */
using System;
using BRAVANIA.Machine.Configuration;
using BRAVANIA.Plugin.SDK.Behavior;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Platform.Safety.Services;

[Singleton<IConfigurationSnapshotProvider>]
internal sealed class SafetyConfigurationSnapshotProvider : IConfigurationSnapshotProvider
{
    private readonly IActiveMachineDefinition _definition;

    public SafetyConfigurationSnapshotProvider(IActiveMachineDefinition definition)
        => _definition = definition;

    public ConfigurationSnapshotDomain Domain => ConfigurationSnapshotDomain.Safety;

    public ConfigurationSnapshotCandidate Capture()
    {
        // The hash fills both reference fields, so the reference depends only on that hash and the
        // fixed "2.0" literal.
        string hash = _definition.Version.ContentHash;
        return new ConfigurationSnapshotCandidate(
            new ConfigurationSnapshotRef(Domain, hash, hash, "2.0"),
            Array.Empty<string>());
    }
}
