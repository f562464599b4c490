/*
 * Creates and removes the channels that carry broadcast items of type T.
 */
using System.Threading.Channels;

namespace Dalvitec.OPC.ManagementService.BroadcasterChannel.Contracts;

public interface IBroadcasterChannel<T>
{
    Task<Channel<T>> CreateChannel(bool sendLastItem = false);

    void UnregisterChannel(Channel<T> channel);
}
