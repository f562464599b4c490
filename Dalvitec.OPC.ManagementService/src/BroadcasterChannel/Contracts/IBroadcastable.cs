/*
 * Lets a source push items to listeners and learn when listeners join or leave.
 */
namespace Dalvitec.OPC.ManagementService.BroadcasterChannel.Contracts;

public interface IBroadcastable<T>
{
    public delegate void BroadcastHandler(T broadcastObject);
    event BroadcastHandler Broadcast;

    void SubscriberAdded();
    void SubscriberRemoved();
}
