/*
 * Thrown by RuntimeDetector when a Windows Server lacks required Hyper-V features.
 */
using System;

namespace Dalvitec.OPC.Appliance
{
    public class RuntimeDetectionFailedException : Exception
    {
    }
}
