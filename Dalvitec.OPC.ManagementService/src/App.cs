namespace Dalvitec.OPC;

/// <summary>
/// Folders of the management service, by the same rule as the CLI's Program.
/// </summary>
public static class App
{
    /// <summary>
    /// The name of the folder in <see cref="Environment.SpecialFolder.CommonApplicationData"/>.
    /// </summary>
    private const string APPDATA_VENDOR_NAME = "Dalvitec";

    /// <summary>
    /// Gets the folder that the application stores data in, for example C:\ProgramData\Dalvitec;
    /// it is created when missing.
    /// </summary>
    public static string AppDataPath
    {
        get
        {
            var appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), APPDATA_VENDOR_NAME);
            Directory.CreateDirectory(appDataPath);
            return appDataPath;
        }
    }
}
