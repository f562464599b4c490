/*
 * Deletes a fixed list of data files and folders under the application data folder and reports
 * each removal. It keeps going past failures and returns 1 if any path could not be removed.
 */
using System.CommandLine;
using System.CommandLine.Invocation;

namespace Dalvitec.OPC.ManagementCLI.Commands;

internal class CleanupCommand : Command
{
    /// <summary>
    /// Relative names are resolved against Program.AppDataPath, and each entry may be either a file
    /// or a directory.
    /// </summary>
    private static readonly string[] CLEANUP_FILES = new[]
    {
        "dalvitec-hyperv.zip",
        "dalvitec-virtualbox.ova",
        "service.pfx",
        "client.pfx",
        "state.xml",
    };

    public CleanupCommand() : base("clean", "Clean data files")
    {
        // No arguments or options
    }

    public new class Handler : BaseCommandHandler
    {
        public override Task<int> InvokeAsync(InvocationContext context)
        {
            var pathsToClean = new List<string>();

            pathsToClean.AddRange(CLEANUP_FILES);

            context.Console.WriteLine("Removing files");

            var commonAppDataPath = Program.AppDataPath;
            var failures = 0;

            foreach (var cleanPath in pathsToClean)
            {
                if (string.IsNullOrEmpty(cleanPath)) continue;

                // A rooted entry is used as is. A relative one such as "state.xml" becomes
                // AppDataPath\state.xml.
                var actualCleanPath = Path.IsPathRooted(cleanPath) ? cleanPath : Path.Combine(commonAppDataPath, cleanPath);

                try
                {
                    // A path that is neither a file nor a directory is skipped silently and does
                    // not count as a failure.
                    if (File.Exists(actualCleanPath))
                    {
                        context.Console.WriteLine($" - Deleting file {actualCleanPath}");

                        File.Delete(actualCleanPath);
                        continue;
                    }

                    if (Directory.Exists(actualCleanPath))
                    {
                        context.Console.WriteLine($" - Deleting directory {actualCleanPath}");

                        // The true flag deletes the directory's contents recursively as well.
                        Directory.Delete(actualCleanPath, true);
                    }
                }
                catch (Exception e)
                {
                    // A failure is reported and the loop continues; the summary line and exit code
                    // then tell of it.
                    context.Console.WriteLine($"Failed to delete file or directory path {actualCleanPath}: {e.Message}");
                    failures++;
                }
            }

            context.Console.WriteLine(failures == 0 ? " - All files removed" : $" - {failures} paths could not be removed");

            // Any single failed path makes the exit code 1.
            return Task.FromResult(failures == 0 ? 0 : 1);
        }
    }
}
