// Stand-in for Prism's event aggregator (Prism.Events): typed publish/subscribe, thread-safe,
// with subscription tokens that unsubscribe when disposed.
namespace Prism.Events;

public interface IEventAggregator
{
    TEvent GetEvent<TEvent>() where TEvent : EventBase, new();
}

public sealed class EventAggregator : IEventAggregator
{
    private readonly Dictionary<Type, EventBase> _events = new();

    public TEvent GetEvent<TEvent>() where TEvent : EventBase, new()
    {
        lock (_events)
        {
            if (!_events.TryGetValue(typeof(TEvent), out var existing))
                _events[typeof(TEvent)] = existing = new TEvent();
            return (TEvent)existing;
        }
    }
}

public abstract class EventBase
{
}

public class PubSubEvent<TPayload> : EventBase
{
    private readonly List<Action<TPayload>> _handlers = new();

    public SubscriptionToken Subscribe(Action<TPayload> action)
    {
        ArgumentNullException.ThrowIfNull(action);
        // This stub holds each handler by a strong reference, while Prism's plain Subscribe keeps
        // only a weak one, so there a subscriber that nothing else holds can be collected.
        lock (_handlers) _handlers.Add(action);
        return new SubscriptionToken(() => { lock (_handlers) _handlers.Remove(action); });
    }

    /// <summary>Calls every subscriber on the publishing thread, in subscription order.</summary>
    public void Publish(TPayload payload)
    {
        Action<TPayload>[] handlers;
        lock (_handlers) handlers = _handlers.ToArray();
        foreach (var handler in handlers) handler(payload);
    }
}

public sealed class SubscriptionToken : IDisposable
{
    private Action? _unsubscribe;

    internal SubscriptionToken(Action unsubscribe) => _unsubscribe = unsubscribe;

    public void Dispose() => Interlocked.Exchange(ref _unsubscribe, null)?.Invoke();
}
