using System;
using Microsoft.ApplicationBlocks.Updater;

namespace UpdaterHost {
  /// <summary>
  /// The block's host part: activates an update's manifest.
  /// </summary>
  internal static class Program {
    /// <summary>
    /// Runs the host: UpdaterHost.exe manifest path.
    /// </summary>
    private static int Main(string[] args) {
      try {
        // A missing first argument throws here and is reported below with exit code 1, like any
        // other failure.
        Manifest manifest = Manifest.Load(args[0]);
        // A true result means a processor paused the activation; that still counts as success and
        // returns 0.
        bool paused = ApplicationUpdaterManager.GetUpdater(manifest.Application.ApplicationId).Activate(new Manifest[] { manifest });
        Console.WriteLine(paused ? "The activation paused." : "The activation ended.");
        return 0;
      } catch (Exception ex) {
        Console.Error.WriteLine(string.Format("The activation failed: {0}", ex.Message));
        return 1;
      }
    }
  }
}
