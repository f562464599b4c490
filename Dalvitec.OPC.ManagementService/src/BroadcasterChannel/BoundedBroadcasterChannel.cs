using Dalvitec.OPC.ManagementService.BroadcasterChannel.Contracts;
using System.Threading.Channels;

namespace Dalvitec.OPC.ManagementService.BroadcasterChannel;

/// <summary>
/// Fans out each item from one broadcastable source to many single-reader channels. Disposing it
/// (the container does, at the end of a call's scope) detaches it from the source.
/// </summary>
public class BoundedBroadcasterChannel<T> : IBroadcasterChannel<T>, IDisposable
{
    private readonly IBroadcastable<T> broadcastable;
    /// <summary>
    /// Keyed by channel hash code. Weak references let an abandoned channel be collected; it is
    /// then removed on the next broadcast. The source broadcasts on its own thread, so every use
    /// locks the dictionary.
    /// </summary>
    private readonly Dictionary<int, WeakReference<Channel<T>>> subscribers =
        new Dictionary<int, WeakReference<Channel<T>>>();
    private T? lastBroadcastItem;

    public BoundedBroadcasterChannel(IBroadcastable<T> broadcastable)
    {
        this.broadcastable = broadcastable;
        this.broadcastable.Broadcast += OnBroadcast;
        lastBroadcastItem = default;
    }

    public async Task<Channel<T>> CreateChannel(bool sendLastItem = false)
    {
        broadcastable.SubscriberAdded();

        // Capacity 1 with DropOldest means a write never waits, and a reader only ever sees the
        // newest item.
        var channel = Channel.CreateBounded<T>(new BoundedChannelOptions(1)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleWriter = true,
            SingleReader = true,
        });

        // Subscribers that are newly created will immediately receive the last broadcast item.
        // This is useful in cases where a subscriber may be late to the game, but might need
        // the latest information right away rather than waiting for the next broadcast to arrive.
        T? item = lastBroadcastItem;
        if (sendLastItem && item is not null)
        {
            await channel.Writer.WriteAsync(item);
        }
        lock (subscribers)
        {
            subscribers.Add(channel.GetHashCode(), new WeakReference<Channel<T>>(channel));
        }
        return channel;
    }

    public void UnregisterChannel(Channel<T> channel)
    {
        lock (subscribers)
        {
            subscribers.Remove(channel.GetHashCode());
        }
        broadcastable.SubscriberRemoved();
    }

    public void Dispose()
    {
        this.broadcastable.Broadcast -= OnBroadcast;
    }

    private void OnBroadcast(T? item)
    {
        // Null items are ignored. An item equal to the last broadcast is also ignored, so
        // subscribers never receive the same state twice in a row.
        if ((item is not null && item.Equals(lastBroadcastItem)) || item is null)
        {
            return;
        }
        lastBroadcastItem = item;

        lock (subscribers)
        {
            foreach (var s in subscribers)
            {
                s.Value.TryGetTarget(out var channel);
                if (channel is null)
                {
                    subscribers.Remove(s.Key);
                    broadcastable.SubscriberRemoved();
                    continue;
                }
                // A write to a bounded channel that drops its oldest item always succeeds at once.
                channel.Writer.TryWrite(item);
            }
        }
    }
}
