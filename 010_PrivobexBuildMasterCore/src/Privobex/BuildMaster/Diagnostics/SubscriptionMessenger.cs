using System;
using System.Collections.Concurrent;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Diagnostics;

/// <summary>
/// Keeps log messages for each subscriber (a service monitor page) until it reads them. A
/// subscription not read for ten minutes is dropped.
/// </summary>
public sealed class SubscriptionMessenger : IMessenger
{
    private static readonly TimeSpan idleLimit = TimeSpan.FromMinutes(10);
    private static readonly ConcurrentDictionary<Guid, Subscription> subscriptions = new();

    public static Guid CreateSubscription()
    {
        var id = Guid.NewGuid();
        subscriptions[id] = new Subscription();
        return id;
    }

    /// <summary>
    /// The messages logged since the last read; null for an unknown or expired subscription.
    /// </summary>
    public static IMessage[] GetMessages(Guid subscriptionId)
    {
        if (!subscriptions.TryGetValue(subscriptionId, out var subscription))
            return null;

        subscription.LastRead = DateTime.UtcNow;
        var messages = new System.Collections.Generic.List<IMessage>();
        while (subscription.Queue.TryDequeue(out var m))
            messages.Add(m);
        return [.. messages];
    }

    public void Initialize()
    {
    }

    public void Message(IMessage message)
    {
        foreach (var (id, subscription) in subscriptions)
        {
            if (DateTime.UtcNow - subscription.LastRead > idleLimit)
                subscriptions.TryRemove(id, out _);
            else
                subscription.Queue.Enqueue(message);
        }
    }

    public void Terminate()
    {
    }

    private sealed class Subscription
    {
        public ConcurrentQueue<IMessage> Queue { get; } = new();
        public DateTime LastRead { get; set; } = DateTime.UtcNow;
    }
}
