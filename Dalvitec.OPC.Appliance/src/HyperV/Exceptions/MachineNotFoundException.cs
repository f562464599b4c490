/*
 * Signals a missing Hyper-V machine; it carries no message or data.
 */
using System;

namespace Dalvitec.OPC.Appliance.HyperV.Exceptions
{
    internal class MachineNotFoundException : Exception
    {
        public MachineNotFoundException() : base() { }
    }
}
