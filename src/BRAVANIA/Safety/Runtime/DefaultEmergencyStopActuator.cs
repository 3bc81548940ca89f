/*
 * Carries out an emergency stop by getting the motion axis coordinator from a factory and awaiting
 * its emergency stop. The token is checked once before the stop begins and is not passed on. Any
 * failure, including one from the factory itself, is logged when a logger exists and is then
 * rethrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BRAVANIA.Motion.Abstractions;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Safety.Abstractions;

namespace BRAVANIA.Safety.Runtime;

/// <summary>
/// Minimal E-Stop actuator wrapper.
/// Triggers axis coordinator emergency stop.
/// </summary>
public sealed class DefaultEmergencyStopActuator : IEmergencyStopActuator
{
    private readonly Func<IMotionAxisCoordinator> _axisCoordinatorFactory;
    private readonly ILogService? _logger;

    public DefaultEmergencyStopActuator(
        Func<IMotionAxisCoordinator> axisCoordinatorFactory,
        ILogService? logger = null)
    {
        _axisCoordinatorFactory = axisCoordinatorFactory ?? throw new ArgumentNullException(nameof(axisCoordinatorFactory));
        _logger = logger;
    }

    public Task ExecuteAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return StopMotionAsync();
    }

    private async Task StopMotionAsync()
    {
        try
        {
            // The factory is called on every stop, so no coordinator is held between calls.
            var axisCoordinator = _axisCoordinatorFactory.Invoke();
            await axisCoordinator.EmergencyStopAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger?.Error("Emergency stop actuator failed to stop motion axes.", ex);
            throw;
        }
    }
}
