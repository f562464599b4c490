/*
 * Describes migration from an earlier install. A null PreviousBuildNumber means none was found;
 * the minimum-version check compares it with a fixed build number and is false when it is null.
 * Pre-migration issues pair a message with a required flag, and the list starts empty.
 */
using System.Collections.Generic;
using Dalvitec.OPC.GRPC;

namespace Dalvitec.OPC.SystemTray.Models;

public class MigrationOptions
{
    public int? PreviousBuildNumber { get; set; }
    public bool IsMigrationPermitted { get; set; }
    public MigrationPreference MigrationPreference { get; set; }

    private const int MINIMUM_V5_BUILD_NUMBER = 53496;

    public bool HasPreviousDalvitecVersionInstalled => this.PreviousBuildNumber != null;
    public bool IsDalvitecMinimumVersionInstalled => this.PreviousBuildNumber >= MINIMUM_V5_BUILD_NUMBER;

    public class PreMigrationIssue
    {
        public PreMigrationIssue(string message, bool required)
        {
            this.Message = message;
            this.Required = required;
        }

        public string Message { get; }
        public bool Required { get; }
    }

    public List<PreMigrationIssue> PreMigrationIssues { get; set; } = new List<PreMigrationIssue>();
}
