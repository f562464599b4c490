/*
 * The setup thread throws this when cancellation is requested, which reverts the completed
 * actions.
 */
using System;

namespace Dalvitec.OPC.ManagementService.SystemSetup.Exceptions;

public class RollbackException : Exception
{
    public RollbackException()
    {
    }
}
