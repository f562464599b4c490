/*
 * Messenger request message whose reply is a string; it adds no members.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Dalvitec.OPC.SystemTray.Windows.Settings.Messages;

public class SaveSettingsClosed : RequestMessage<string> { }
