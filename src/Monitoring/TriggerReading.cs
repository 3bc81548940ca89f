/*
 * Result of one trigger check, built by factories for the normal, fail-safe, skipped and IO-fault
 * cases.
 */
namespace Plugin.Platform.Safety.Monitoring;

internal readonly record struct TriggerReading(
    /// <summary>条件本身命中。</summary>
    bool Triggered,
    /// <summary>可显示的实时读数。</summary>
    string? CurrentText,
    /// <summary>读取异常时给操作员看的原因。</summary>
    string? Failure = null,
    /// <summary>本轮因为软急停已释放暂时跳过。</summary>
    bool Skipped = false,
    /// <summary>需要记 IO 通讯故障报警的具体信息。</summary>
    string? IoFaultMessage = null)
{
    public static TriggerReading Of(bool triggered, string currentText)
        => new(triggered, currentText, null, false, null);

    /// <summary>
    /// A failed read counts as triggered and shows "READ_FAILURE". AsIoFault instead leaves
    /// Triggered false and only carries the message.
    /// </summary>
    public static TriggerReading FailSafe(string failureMessage)
        => new(true, "READ_FAILURE", failureMessage, false, null);

    public static TriggerReading Skip()
        => new(false, null, null, true, null);

    public static TriggerReading AsIoFault(string message)
        => new(false, null, null, false, message);
}
