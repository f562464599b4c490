namespace Dalvitec.OPC.Bundle.Bootstrapper.Windows.InstallWizard.Constants;

/// <summary>
/// Names of the Burn engine variables the wizard reads.
/// </summary>
public static class BurnVariables
{
    public const string BUNDLE_VERSION = "WixBundleVersion";
    public const string BUNDLE_LOG = "WixBundleLog";
}
