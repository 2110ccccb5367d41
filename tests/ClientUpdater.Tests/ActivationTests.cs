/*
 * Run the activation processor through the updater's Activate, as the example host does, then run
 * the waiter executable against what it left. Each test starts copies of cat, which keep running
 * until their standard input is closed. All tests share the processor assembly's folder, so they
 * read the same waiter, parms and manifest files.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.ApplicationBlocks.Updater;
using SyteVia.ClientUpdater.ActivationProcessors;
using SyteVia.ClientUpdater.Library;
using Xunit;

namespace SyteVia.ClientUpdater.Tests {
  /// <summary>
  /// The hand-off to the waiter and the waiter, as the host joins them.
  /// </summary>
  public class ActivationTests {
    #region Constants and Fields

    private const string waiterExeFileName = "SyteVia.ClientUpdater.WaitForExecutablesExitProcess.exe";
    private static readonly string folder = Path.GetDirectoryName(typeof(WaitForExecutableExitProcessor).Assembly.Location);
    private static readonly string waiterPath = Path.Combine(folder, waiterExeFileName);
    /// <summary>
    /// Expected location of the parameters file, e.g.
    /// "&lt;folder&gt;/SyteVia.ClientUpdater.WaitForExecutablesExitProcess.exe.updatemgr".
    /// </summary>
    private static readonly string parmsPath = string.Format("{0}.updatemgr", waiterPath);

    #endregion

    #region Tests

    [Fact]
    public void ActivationHandsOffToTheWaiterAndPauses() {
      Process program = StartProgram("HandOff");
      // True means a processor paused the activation and the manifest was saved as pending.
      Assert.True(Activate("HandOff"));
      string[] extractedFiles = new string[] { waiterExeFileName, "waitForExecutablesExit.bat", "RequiredFiles.txt" };
      Assert.All(extractedFiles, delegate (string file) { Assert.True(File.Exists(Path.Combine(folder, file))); });
      LaunchParms launchParms = LaunchParms.Load(parmsPath);
      Assert.Equal(new string[] { "HandOff.exe" }, launchParms.ExecutableFilesRunning);
      Assert.Equal(new string[] { "HandOff.exe" }, launchParms.EntryPointFilesRunning);
      Assert.Equal(new string[] { @"Local\HandOff" }, launchParms.MutexesToWait);
      Assert.Equal("Product", launchParms.ProductName);
      Assert.Equal("Distributor", launchParms.DistributorName);
      // Closing cat's input ends the program.
      program.StandardInput.Close();

      File.Delete(waiterPath);
      // The mutex is created already owned. While it is held, activation is expected to end
      // without pausing and without writing the waiter again.
      using (Mutex mutex = new Mutex(true, "WaitApplication_HandOff")) {
        Assert.False(Activate("HandOff"));
      }
      Assert.False(File.Exists(waiterPath));
    }

    [Fact]
    public void WaiterWaitsForTheProgramsThenResumesAndRestartsThem() {
      Process program = StartProgram("Restart");
      Assert.True(Activate("Restart"));
      string pendingPath = Path.Combine(folder, "Restart.pending");
      Assert.True(File.Exists(pendingPath));
      // Arguments: quoted parms path, application id, and a third value the waiter does not read.
      // The restarted entry point inherits the waiter's redirected input, so closing it at the end
      // stops that copy too.
      Process waiter = Process.Start(new ProcessStartInfo(waiterPath, string.Format("\"{0}\" Restart True", parmsPath)) {
        UseShellExecute = false,
        RedirectStandardInput = true
      });
      // The waiter must still be polling while Restart.exe runs.
      Assert.False(waiter.WaitForExit(2000));
      program.StandardInput.Close();
      Assert.True(waiter.WaitForExit(30000));
      Assert.Equal(0, waiter.ExitCode);
      // A deleted pending file shows the resumed activation ran to its end.
      Assert.False(File.Exists(pendingPath));
      // Only the restarted entry point remains, since the waiter saw the original exit.
      Assert.Single(Process.GetProcessesByName("Restart"));
      waiter.StandardInput.Close();
    }

    [Fact]
    public void WaiterReportsAMissingParmsFile() {
      // Writes the waiter itself, so this test works without the others running first.
      Library.Common.ExtractResourceStream(string.Format("SyteVia.ClientUpdater.ActivationProcessors.{0}", waiterExeFileName), folder, waiterExeFileName);
      Process waiter = Process.Start(new ProcessStartInfo(waiterPath, "\"missing.updatemgr\" Missing True") {
        UseShellExecute = false,
        RedirectStandardError = true
      });
      // Reading standard error before waiting keeps a full pipe from blocking the child.
      string error = waiter.StandardError.ReadToEnd();
      waiter.WaitForExit();
      Assert.NotEqual(0, waiter.ExitCode);
      Assert.Contains("Exception Type:        FileNotFoundException", error);
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Starts a copy of a native program under a manifest executable's name.
    /// </summary>
    private static Process StartProgram(string name) {
      string path = Path.Combine(folder, string.Format("{0}.exe", name));
      // The process name comes from the file name, so "Restart.exe" runs as process "Restart",
      // which is what the running-file lookup matches.
      File.Copy("/bin/cat", path, true);
      return Process.Start(new ProcessStartInfo(path) { UseShellExecute = false, RedirectStandardInput = true });
    }

    /// <summary>
    /// Activates the manifest of an application, as the host does.
    /// </summary>
    private static bool Activate(string applicationId) {
      string batchPath = Path.Combine(folder, "waitForExecutablesExit.bat");
      // Appending an empty string creates the file if needed and leaves existing content
      // unchanged.
      File.AppendAllText(batchPath, string.Empty);
      Process.Start("chmod", string.Format("+x \"{0}\"", batchPath)).WaitForExit();
      string manifestPath = Path.Combine(folder, string.Format("{0}.xml", applicationId));
      // The productName and distributorName elements are not mapped to properties, so they land in
      // Manifest.Elements. The task type is resolved in the entry assembly first, then through the
      // named assembly.
      File.WriteAllText(manifestPath, string.Format(
        "<manifest><application applicationId=\"{0}\" entryPoint=\"{0}.exe\" /><files><file>{0}.exe</file><file>{0}.dll</file></files>" +
        "<activationProcess><task type=\"{1}, SyteVia.ClientUpdater\" /></activationProcess>" +
        "<productName>Product</productName><distributorName>Distributor</distributorName></manifest>",
        applicationId, typeof(WaitForExecutableExitProcessor).FullName));
      return ApplicationUpdaterManager.GetUpdater(applicationId).Activate(new Manifest[] { Manifest.Load(manifestPath) });
    }

    #endregion
  }
}
