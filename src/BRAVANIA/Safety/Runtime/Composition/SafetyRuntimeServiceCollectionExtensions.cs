/*
 * Registers the emergency-stop actuator and latch as singletons through TryAdd, so any earlier
 * registration of either interface is kept, and returns the same collection for chaining.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Motion.Abstractions;
using BRAVANIA.Safety.Abstractions;
using BRAVANIA.Safety.Runtime;

namespace BRAVANIA.Safety.Runtime.Composition;

public static class SafetyRuntimeServiceCollectionExtensions
{
    /// <summary>
    /// The actuator resolves the axis coordinator from the container only when a stop runs; a
    /// missing logger gives null rather than an error.
    /// </summary>
    public static IServiceCollection AddSafetyRuntime(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // concrete actuator 등록
        services.TryAddSingleton<IEmergencyStopActuator>(sp =>
            new DefaultEmergencyStopActuator(
                axisCoordinatorFactory: () => sp.GetRequiredService<IMotionAxisCoordinator>(),
                logger: sp.GetService<ILogService>()));

        // latch 등록
        services.TryAddSingleton<IEmergencyStopLatch, EmergencyStopLatch>();

        return services;
    }
}
