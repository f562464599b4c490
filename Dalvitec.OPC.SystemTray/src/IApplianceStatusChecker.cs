using System;

namespace Dalvitec.OPC.SystemTray
{
    /// <summary>
    /// Follows the service's appliance status stream between Start and Stop.
    /// </summary>
    public interface IApplianceStatusChecker : IDisposable
    {
        public delegate void ApplianceStateChangedHandler(ApplianceStatus applianceStatus);

        event ApplianceStateChangedHandler? ApplianceStateChanged;

        void Start();

        void Stop();
    }
}
