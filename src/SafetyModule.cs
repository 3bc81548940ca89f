/*
 * Wires the Safety plugin into a Prism application. RegisterTypes collects service registrations
 * in a Microsoft ServiceCollection, pours them into the Prism container and then adds Prism
 * navigation entries. OnInitialized later registers the plugin's localization resources. The rule
 * store, safety rules, monitoring hosts, maintenance providers and runtime participant are all
 * singletons, and several are also published under platform interfaces. The monitor rule
 * configuration and consumable management screens each get a workspace task, a setting view built
 * around a singleton view model, and a Prism navigation target named like their setting id.
 */
using Microsoft.Extensions.DependencyInjection;
using Plugin.Platform.Safety.Monitoring;
using Plugin.Platform.Safety.Services;
using Plugin.Platform.Safety.Wpf.ViewModels;
using Plugin.Platform.Safety.Wpf.Views;
using Prism.Ioc;
using Prism.Modularity;
using BRAVANIA.Plugin.SDK;
using BRAVANIA.Plugin.SDK.Navigation;
using BRAVANIA.Plugin.SDK.Registration;
using BRAVANIA.Safety.Runtime.Composition;
using BRAVANIA.UI.Foundation.Localization;

namespace Plugin.Platform.Safety;

/// <summary>Prism module for the Safety plugin: registers its services, settings views and navigation targets.</summary>
[AutoRegister]
public class SafetyModule : IModule
{
    /// <summary>Registers the Safety localization resources once the container is ready.</summary>
    public void OnInitialized(IContainerProvider containerProvider)
    {
        // The property pattern binds locSvc only for a non-null result, so a null resolution skips
        // resource registration instead of throwing a NullReferenceException.
        if (containerProvider.Resolve<ILocalizationService>() is { } locSvc)
        {
            locSvc.RegisterResourceProviders(
                "Safety",
                typeof(SafetyModule).Assembly);
        }
    }

    /// <summary>Safety module 的 <see cref="IModule.RegisterTypes"/>。</summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        // Registrations are staged in a ServiceCollection because the helpers used below (factory
        // lambdas, AddSingletonAlias, RegisterSettingView) work on IServiceCollection; the whole
        // collection is then handed to Prism in one Populate call.
        var services = new ServiceCollection();

        // MonitorRuleStore: singleton IMonitorRuleCatalog + IConditionGroupCatalog
        services.AddSingleton<Catalog.MonitorRuleStore>();
        // Both catalog interfaces are aliased to the MonitorRuleStore registration just above
        // rather than registered with an implementation type of their own.
        services.AddSingletonAlias<BRAVANIA.Core.Abstractions.IMonitorRuleCatalog, Catalog.MonitorRuleStore>();
        services.AddSingletonAlias<BRAVANIA.Core.Abstractions.IConditionGroupCatalog, Catalog.MonitorRuleStore>();

        // CFG step-status provider (plugin-provided status for Safety's CFG step).
        services.AddSingleton<CfgCenter.SafetyCfgStepStatusProvider>();
        services.AddSingletonAlias<BRAVANIA.Plugin.SDK.CfgCenter.ICfgStepStatusProvider, CfgCenter.SafetyCfgStepStatusProvider>();

        // DiskSpaceVariableProvider singleton.
        services.AddSingleton<DiskSpaceVariableProvider>();

        // HardwareUsageCounterService — usage-counter recorder.
        services.AddSingleton<HardwareUsageCounterService>();
        services.AddSingletonAlias<BRAVANIA.Equipment.Maintenance.IHardwareUsageRecorder, HardwareUsageCounterService>();

        // Maintenance-hours facade.
        services.AddSingleton<MaintenanceHoursProvider>();

        // Monitoring: MaintenanceTimerCatalog + MonitorRuleHostService + MonitorRuntimeStateStore
        services.AddSingleton<MaintenanceTimerCatalog>();
        // MonitorRuleHostService, DiskSpaceVariableProvider, MaintenanceHoursProvider and
        // SafetyRuleHostService are constructor dependencies of SafetyRuntimeParticipant, which
        // starts and stops them; as singletons, those are the same instances other consumers
        // resolve.
        services.AddSingleton<MonitorRuleHostService>();
        services.AddSingleton<MonitorRuntimeStateStore>();

        // Safety rules, safety system and configuration snapshot.
        services.AddSingleton<ConditionGroupSafetyRule>();
        // The condition-group rule is exposed as an ISafetyRule, and DefaultSafetyService is
        // exposed as the ISafetySystem.
        services.AddSingletonAlias<BRAVANIA.Core.Abstractions.ISafetyRule, ConditionGroupSafetyRule>();
        services.AddSingleton<DefaultSafetyService>();
        services.AddSingletonAlias<BRAVANIA.Core.Abstractions.ISafetySystem, DefaultSafetyService>();
        services.AddSingleton<SafetyConfigurationSnapshotProvider>();
        services.AddSingletonAlias<BRAVANIA.Plugin.SDK.Behavior.IConfigurationSnapshotProvider, SafetyConfigurationSnapshotProvider>();

        // ---- Safety rule host participant ----
        services.AddSingleton<SafetyRuleHostService>();
        services.AddSingleton<SafetyRuleSystemResourceProvider>();
        services.AddSingletonAlias<BRAVANIA.Resources.Abstractions.ISystemResourceProvider, SafetyRuleSystemResourceProvider>();

        // ConfigureManual must run before Populate, since only registrations already in the
        // collection are transferred. ConfigurePrism runs afterwards because it writes straight to
        // the Prism registry. The cast throws InvalidCastException if the registry is not also an
        // IContainerExtension.
        ConfigureManual(services);
        ((IContainerExtension)containerRegistry).Populate(services);
        ConfigurePrism(containerRegistry);
    }

    private void ConfigureManual(IServiceCollection services)
    {
        // The shared safety runtime composition services are added to the same collection ahead of
        // the plugin's own view models and screens.
        services.AddSafetyRuntime();

        services.AddSingleton<SafetyRuntimeParticipant>();
        // The participant is exposed as IBravaniaRuntimeParticipant so the host can find it and
        // drive its lifecycle.
        services.AddSingletonAlias<IBravaniaRuntimeParticipant, SafetyRuntimeParticipant>();
        // Built by hand because only the first four dependencies are required; the rest use
        // GetService and may be null.
        services.AddSingleton(sp => new MonitorRuleCfgViewModel(
            sp.GetRequiredService<BRAVANIA.Machine.Configuration.IMachineDocument>(),
            sp.GetRequiredService<BRAVANIA.Core.Abstractions.ILogService>(),
            sp.GetRequiredService<Prism.Events.IEventAggregator>(),
            sp.GetRequiredService<BRAVANIA.Core.Abstractions.ISecurityService>(),
            sp.GetService<BRAVANIA.Core.Abstractions.ISecurityAuditService>(),
            sp.GetService<Prism.Dialogs.IDialogService>(),
            sp.GetService<BRAVANIA.Core.Abstractions.IFileDialogService>(),
            sp.GetService<BRAVANIA.Core.Abstractions.IUnsavedChangesTracker>(),
            sp.GetService<BRAVANIA.Motion.Abstractions.IHardwareHandleTable>(),
            sp.GetService<BRAVANIA.Equipment.Abstractions.IEndpointDirectory>(),
            sp.GetService<Prism.Events.IEventAggregator>(),
            sp.GetService<BRAVANIA.Variable.Abstractions.IVariableService>(),
            contextPanelService: sp.GetService<BRAVANIA.Plugin.SDK.ResourceContext.IResourceContextPanelService>(),
            resourceSelectionService: sp.GetService<BRAVANIA.Core.Resources.IResourceSelectionService>(),
            motionRuntime: sp.GetService<BRAVANIA.Motion.Abstractions.IMotionRuntimeService>()));
        // Two WorkspaceTaskDefinition instances are added in this method, and a ServiceCollection
        // keeps both rather than replacing the first. This one targets the shared
        // Platform.Settings view with its own intent instead of the Monitor.RuleConfig view.
        services.AddSingleton(new WorkspaceTaskDefinition
        {
            TaskId = "Vendor.AlarmSafetyDefinitions",
            WorkspaceId = "Workspace.Vendor",
            ViewId = "Platform.Settings",
            DefaultIntent = "Vendor.AlarmSafetyDefinitions",
            TextKey = "Main.NavVendorAlarmSafetyDefinitions",
            Icon = "Shield",
            Order = 70
        });
        // The view factory resolves the singleton MonitorRuleCfgViewModel, so every view it builds
        // shares one view model and its state. This screen requires at least Engineer mode, while
        // the consumable screen below allows Operator.
        services.RegisterSettingView(new SettingViewDef
        {
            SettingId = "Monitor.RuleConfig",
            SettingName = "监控规则配置",
            Icon = "Target",
            Order = 20,
            SectionId = "Safety",
            MinOperationMode = BRAVANIA.Equipment.Operation.OperationMode.Engineer
        }, ctx => new MonitorRuleCfgView(
            ctx.GetRequiredService<MonitorRuleCfgViewModel>()));
        // The first six dependencies are required and resolution throws if one is missing; the
        // audit and dialog services come from GetService and are passed as null when absent.
        services.AddSingleton(sp => new ConsumableManagementViewModel(
            sp.GetRequiredService<MaintenanceTimerCatalog>(),
            sp.GetRequiredService<MaintenanceHoursProvider>(),
            sp.GetRequiredService<BRAVANIA.Equipment.Maintenance.IHardwareUsageRecorder>(),
            sp.GetRequiredService<BRAVANIA.Core.Abstractions.ILogService>(),
            sp.GetRequiredService<Prism.Events.IEventAggregator>(),
            sp.GetRequiredService<BRAVANIA.Core.Abstractions.ISecurityService>(),
            sp.GetService<BRAVANIA.Core.Abstractions.ISecurityAuditService>(),
            sp.GetService<Prism.Dialogs.IDialogService>()));
        // This task's ViewId is the same Consumable.Management string used as the setting id and
        // the Prism navigation name, whereas its DefaultIntent is Debug.
        services.AddSingleton(new WorkspaceTaskDefinition
        {
            TaskId = "Device.ConsumableMaintenance",
            WorkspaceId = "Workspace.Device",
            ViewId = "Consumable.Management",
            DefaultIntent = "Debug",
            TextKey = "ConsumableManagement.Title",
            Icon = "Package",
            Order = 80
        });
        // Like the rule screen, each view built here wraps the one singleton
        // ConsumableManagementViewModel.
        services.RegisterSettingView(new SettingViewDef
        {
            SettingId = "Consumable.Management",
            SettingName = "耗材管理",
            Icon = "Package",
            Order = 30,
            SectionId = "Safety",
            MinOperationMode = BRAVANIA.Equipment.Operation.OperationMode.Operator
        }, ctx => new ConsumableManagementView(
            ctx.GetRequiredService<ConsumableManagementViewModel>()));
    }

    private void ConfigurePrism(IContainerRegistry containerRegistry)
    {
        // Navigation names repeat the SettingId strings registered in ConfigureManual.
        containerRegistry.RegisterForNavigation<MonitorRuleCfgView, MonitorRuleCfgViewModel>("Monitor.RuleConfig");
        containerRegistry.RegisterForNavigation<ConsumableManagementView, ConsumableManagementViewModel>("Consumable.Management");
    }

    private static readonly System.Type[] __BravaniaRequiredServiceTypes = new System.Type[]
    {
        typeof(MaintenanceHoursProvider),
        typeof(MaintenanceTimerCatalog),
        typeof(ConsumableManagementViewModel),
        typeof(MonitorRuleCfgViewModel),
        typeof(Prism.Events.IEventAggregator),
        typeof(BRAVANIA.Core.Abstractions.ILogService),
        typeof(BRAVANIA.Core.Abstractions.ISecurityService),
        typeof(BRAVANIA.Equipment.Maintenance.IHardwareUsageRecorder),
        typeof(BRAVANIA.Machine.Configuration.IMachineDocument)
    };
}
