using Dalvitec.OPC.Bundle.Bootstrapper.Models;
using System;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Windows.Threading;

namespace Dalvitec.OPC.Bundle.Bootstrapper.Windows.InstallWizard.ViewModels;

public abstract class BaseFailedViewModel : BaseViewModel
{
  private string zippedLogsDirectory = string.Empty;

  #region CTOR

  protected BaseFailedViewModel(Bootstrapper bootstrapper, Dispatcher bootstrapperDispatcher, InstallDetectionResult installDetectionResult)
      : base(bootstrapper, bootstrapperDispatcher, installDetectionResult)
  {
  }

  #endregion

  #region PROPERTIES

  /// <summary>
  /// Holds the folder that contains the zip, not the zip file itself; it stays empty until an
  /// archive has been written completely.
  /// </summary>
  public string ZippedLogsDirectory
  {
    get { return zippedLogsDirectory; }
    internal set
    { SetProperty(ref zippedLogsDirectory, value); }
  }

  #endregion

  #region FUNCTIONS

  /// <summary>
  /// Builds the log archive once per view model; later activations reuse the folder already stored.
  /// </summary>
  protected override void OnActivated()
  {
    base.OnActivated();

    // Create the zip archive on boot
    if (string.IsNullOrEmpty(ZippedLogsDirectory))
    {
      string logPathPrefix = Bootstrapper.Engine.GetVariableString("WixBundleLog");

      string logDir = Path.GetDirectoryName(logPathPrefix);
      // The glob drops everything from the first dot onward and appends "_*", so "Setup.log"
      // becomes "Setup_*" and matches files written next to it.
      string logFilename = Path.GetFileName(logPathPrefix);

      // Create a temp location to store the file and update "unzipped" to reference it
      string sourceLogFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".log");

      // Look at the file system to see if there's any other logged files that match that naming scheme
      string globString = Regex.Replace(logFilename, @"\..*$", @"_*");
      string zippedLogDirPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
      Directory.CreateDirectory(zippedLogDirPath);
      string zippedFilePath = Path.Combine(zippedLogDirPath, "DalvitecInstaller logs.zip");

      try
      {
        using (ZipArchive archive = ZipFile.Open(zippedFilePath, ZipArchiveMode.Create))
        {
          // Create an "unzipped" copy of the WiX Bundle Log (this is the entire session)
          File.Copy(logPathPrefix, sourceLogFile, true);
          // The zip reads from a temp copy rather than the live log; the same temp file is
          // overwritten for each entry.
          archive.CreateEntryFromFile(sourceLogFile, logFilename);

          // Attach any secondary log files that exist
          foreach (string secondaryLog in Directory.EnumerateFiles(logDir, globString, SearchOption.TopDirectoryOnly))
          {
            File.Copy(secondaryLog, sourceLogFile, true);
            archive.CreateEntryFromFile(sourceLogFile, Path.GetFileName(secondaryLog));
          }
        }

        ZippedLogsDirectory = zippedLogDirPath;
      }
      finally
      {
        // Runs even when zipping fails; deleting a file that was never created does not throw.
        File.Delete(sourceLogFile);
      }
    }
  }

  #endregion
}
