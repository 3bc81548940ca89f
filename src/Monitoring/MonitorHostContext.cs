/*
 * Holds the services shared by the monitor threads and two pieces of deduplication state. The
 * first is an Interlocked flag that lets the "released while latched" prompt be published once
 * until the latch is inactive again. The second is a plain flag marking an equipment-not-reset
 * episode as begun until it is ended.
 */
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Safety.Abstractions;
using BRAVANIA.Safety.Events;
using Prism.Events;

namespace Plugin.Platform.Safety.Monitoring;

/// <summary>
/// 运行线程之间共享的小状态。
/// </summary>
internal sealed class MonitorHostContext
{
    public const string HostPluginId = "Plugin.Platform.Safety";
    public const string Category = "Monitor";

    /// <summary>日志诊断服务。</summary>
    public required ILogService Logger { get; init; }

    /// <summary>报警系统。</summary>
    public IAlarmSystem? Alarms { get; init; }

    /// <summary>设备总线。</summary>
    public IEquipmentSystem? Equipment { get; init; }

    /// <summary>设备部件树。</summary>
    public IDevicePartTree? DeviceTree { get; init; }

    /// <summary>急停锁存视图。</summary>
    public IEmergencyStopLatch? Latch { get; init; }

    /// <summary>事件总线，用于显示急停已松开但锁存仍存在的提示。</summary>
    public IEventAggregator? EventBus { get; init; }

    // ── 释放提示去重 ──────────────────────────────────────────────
    private int _latchReleasePromptRaised;

    /// <summary>
    /// 急停已经恢复后，允许下一次锁存尝试重新显示释放提示。
    /// 锁存仍处于激活状态时不能清除去重状态。
    /// </summary>
    public void ResetLatchPromptIfLatchInactive()
    {
        // A null Latch counts as inactive, so the flag is also cleared when no latch view exists.
        if (Latch?.IsActive != true)
            Interlocked.Exchange(ref _latchReleasePromptRaised, 0);
    }

    /// <summary>
    /// 尝试发布急停松开提示：同一次锁存尝试中只发布一次，
    /// 后续需求重试由 <see cref="ResetLatchPromptIfLatchInactive"/> 重置。
    /// 线程安全：宿主线程与请求线程可并发调用，多个并发调用只有一个发布。
    /// </summary>
    public void TryPublishLatchReleasePrompt()
    {
        // Only the caller that swaps 0 to 1 publishes. If EventBus is null, the flag is still set,
        // so nothing is published until the next reset.
        if (Interlocked.CompareExchange(ref _latchReleasePromptRaised, 1, 0) == 0)
        {
            EventBus?.GetEvent<PubSubEvent<EmergencyStopReleasedWhileLatchedEvent>>()
                .Publish(new EmergencyStopReleasedWhileLatchedEvent(
                    nameof(MonitorRuleHostService),
                    "急停已松开，软件锁存仍处于激活状态"));
        }
    }

    // ── 设备未复位报警规程状态 ──────────────────────
    //
    // 插件私有的设备未复位事件状态：同一次事件只登记一次，结束后可重新登记。

    private bool _equipmentNotResetEpisodeActive;

    /// <summary>登记本次设备未复位事件；已登记时返回 false。</summary>
    public bool TryBeginEquipmentNotResetEpisode()
    {
        if (_equipmentNotResetEpisodeActive) return false;
        _equipmentNotResetEpisodeActive = true;
        return true;
    }

    /// <summary>结束本次设备未复位事件。</summary>
    public void EndEquipmentNotResetEpisode()
    {
        _equipmentNotResetEpisodeActive = false;
    }
}
