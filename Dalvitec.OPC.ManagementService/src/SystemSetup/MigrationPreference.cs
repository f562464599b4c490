/*
 * NONE is the zero member, so an unset field holds it.
 */
namespace Dalvitec.OPC.ManagementService.SystemSetup;

public enum MigrationPreference
{
    NONE,
    MIGRATE,
    DISABLE
}
