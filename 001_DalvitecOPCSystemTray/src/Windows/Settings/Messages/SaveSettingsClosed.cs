using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Dalvitec.OPC.SystemTray.Windows.Settings.Messages;

internal class SaveSettingsClosed : RequestMessage<string> { }
