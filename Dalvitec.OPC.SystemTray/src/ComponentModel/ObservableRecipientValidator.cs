using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;

namespace Dalvitec.OPC.SystemTray.ComponentModel;

/// <summary>
/// An ObservableValidator that is also a message recipient, as ObservableRecipient is: while
/// IsActive it is registered with the messenger, and OnActivated and OnDeactivated run as it
/// changes.
/// </summary>
public abstract class ObservableRecipientValidator : ObservableValidator
{
    private bool isActive;

    protected IMessenger Messenger { get; } = WeakReferenceMessenger.Default;

    public bool IsActive
    {
        get => isActive;
        set
        {
            if (SetProperty(ref isActive, value))
            {
                if (value)
                {
                    OnActivated();
                }
                else
                {
                    OnDeactivated();
                }
            }
        }
    }

    protected virtual void OnActivated()
    {
        Messenger.RegisterAll(this);
    }

    protected virtual void OnDeactivated()
    {
        Messenger.UnregisterAll(this);
    }
}
