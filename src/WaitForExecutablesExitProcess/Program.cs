/*
 * Waits for the product's programs to exit, then resumes the application's pending update and
 * starts the entry points again. Main reads the parameters from the file in args[0], uses args[1]
 * as the application id and args[3] as an optional /debug switch; args[2] is not read here. Any
 * failure prints an exception report to standard error and exits with 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.ApplicationBlocks.Updater;
using SyteVia.ClientUpdater.Library;
using SyteVia.Common;

namespace SyteVia.ClientUpdater.WaitForExecutablesExitProcess {
  /// <summary>
  /// Waits for the product's programs to exit, finishes the activation and starts them again.
  /// </summary>
  internal static class Program {
    #region Constants and Fields

    /// <summary>
    /// Set once at the start of Main, before any WriteDebug call, and only read by WriteDebug.
    /// </summary>
    private static bool debugRequested;

    #endregion

    #region Implementation of Private Methods

    /// <summary>
    /// Runs the waiter: "parms path" applicationId mandatory [/debug].
    /// </summary>
    private static int Main(string[] args) {
      try {
        // The length check keeps a three-argument call from indexing past the end; the comparison
        // ignores case, so "/DEBUG" also counts.
        debugRequested = args.Length > 3 && string.Compare(args[3], "/debug", true) == 0;
        LaunchParms launchParms = LaunchParms.Load(args[0]);
        string product = string.Format("{0} ({1})", launchParms.ProductName, launchParms.DistributorName);
        Console.WriteLine(string.Format("Updating {0}.", product));
        WriteDebug(string.Format("Waiting for the programs of {0} to exit.", product));
        // Polls every 250 ms with no timeout. A file counts as running when a process has its name
        // without extension, other than this one. A mutex counts only while it still exists.
        while (Library.Common.GetRunningFileNames(launchParms.ExecutableFilesRunning, false).Length > 0 || launchParms.MutexesToWait.Exists(IsMutexHeld)) {
          Thread.Sleep(250);
        }
        WriteDebug(string.Format("Resuming the pending update of {0}.", args[1]));
        // Reactivates the manifest saved as "<id>.pending" in the waiter's base folder, and
        // deletes that file unless the activation pauses again.
        ApplicationUpdaterManager.GetUpdater(args[1]).ResumePendingUpdates();
        if (!launchParms.StandaloneMode) {
          foreach (string entryPoint in launchParms.EntryPointFilesRunning) {
            WriteDebug(string.Format("Starting {0}.", entryPoint));
            // Entry points are names relative to the host folder; UseShellExecute false starts the
            // file directly as a child process.
            Process.Start(new ProcessStartInfo(Path.Combine(launchParms.HostWorkingDirectory, entryPoint)) {
              WorkingDirectory = launchParms.HostWorkingDirectory,
              UseShellExecute = false
            });
          }
        }
        Console.WriteLine(string.Format("{0} is updated.", product));
        return 0;
      } catch (Exception ex) {
        Console.Error.WriteLine(ExceptionUtility.GetExceptionString(ex));
        return 1;
      }
    }

    /// <summary>
    /// Tells whether a program holds the mutex.
    /// </summary>
    private static bool IsMutexHeld(string name) {
      Mutex mutex;
      // Opening an existing mutex does not acquire it. The handle is disposed at once so the
      // waiter does not keep the mutex alive.
      if (!Mutex.TryOpenExisting(name, out mutex)) {
        return false;
      }
      mutex.Dispose();
      return true;
    }

    /// <summary>
    /// Writes a step when /debug was asked for.
    /// </summary>
    private static void WriteDebug(string message) {
      if (debugRequested) {
        Console.WriteLine(message);
      }
    }

    #endregion
  }
}
