/*
 * Carries no message or data; its type alone signals the condition.
 */
using System;

namespace Dalvitec.OPC.ManagementService.SystemSetup.Exceptions;

public class AlreadyRunningException : Exception
{
    public AlreadyRunningException()
    {
    }
}
