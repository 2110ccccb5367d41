/*
 * Hands a pending update off to a separate waiter process and then pauses activation. Init must
 * run first: it stores the task and reads the manifest's entry points, executables and product and
 * distributor names into fields. PrepareExecution uses those fields to find which listed files
 * GetRunningFileNames reports. It extracts the waiter executable, batch file and required-files
 * list into the target directory, writes the launch parameters to a starter file, and starts the
 * batch hidden. It then throws ActivationPausedException. Execute and OnError do nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using SyteVia.ClientUpdater.Library;
using Microsoft.ApplicationBlocks.Updater;
using Microsoft.ApplicationBlocks.Updater.Activator;
using Microsoft.ApplicationBlocks.Updater.Configuration;
using System.Xml;
using System.Diagnostics;
using System.Threading;
using SyteVia.Common;

namespace SyteVia.ClientUpdater.ActivationProcessors {
  public class WaitForExecutableExitProcessor : IActivationProcessor {
    #region Constants and Fields

    private const string waiterProcessName = "SyteVia.ClientUpdater.WaitForExecutablesExitProcess";
    /// <summary>
    /// The derived names chain from waiterProcessName: the executable is
    /// "SyteVia.ClientUpdater.WaitForExecutablesExitProcess.exe", its config adds ".config" to
    /// that, and the starter adds ".updatemgr".
    /// </summary>
    private static readonly string waiterProcessExeFileName = string.Format("{0}.exe", waiterProcessName);
    private static readonly string waiterProcessConfigFileName = string.Format("{0}.config", waiterProcessExeFileName);
    private static readonly string waiterProcessStarterFileName = string.Format("{0}.{1}", waiterProcessExeFileName, "updatemgr");

    private UpdaterTask taskToProcess;
    private string[] _ManifestEntryPointFiles = null;
    private string[] _ManifestExecutableFiles = null;
    private string _ProductName;
    private string _DistributorName;
    private string _CurrentDirectory;
    private string _TargetDirectory;

    #endregion

    #region Properties

    /// <summary>
    /// Gets the current directory.
    /// </summary>
    /// <value>The current directory.</value>
    public string CurrentDirectory {
      get {
        if (string.IsNullOrEmpty(_CurrentDirectory)) {
          // The path is computed once, from the executing assembly's location, and cached for
          // later calls.
          _CurrentDirectory = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        }
        return _CurrentDirectory;
      }
    }

    /// <summary>
    /// Gets the target directory.
    /// </summary>
    /// <value>The target directory.</value>
    public string TargetDirectory {
      get {
        // The target directory is the current directory itself, so the files are extracted beside
        // the running assembly.
        return this.CurrentDirectory;
      }
    }

    #endregion

    #region Implementation of Public Methods

    /// <summary>
    /// Initializes the specified activator.
    /// </summary>
    /// <param name="config">Config.</param>
    /// <param name="task">Task.</param>
    public void Init(ActivationProcessorProviderData config, UpdaterTask task) {
      this.taskToProcess = task;
      if (task != null && task.Manifest != null) {
        this._ManifestEntryPointFiles = Library.Common.GetManifestEntryPoints(task.Manifest);
        this._ManifestExecutableFiles = Library.Common.GetManifestExecutables(task.Manifest);
      }
      List<XmlElement> manifestPropertyCollection = Library.Common.GetManifestProperties(task.Manifest);
      if (manifestPropertyCollection != null && manifestPropertyCollection.Count > 0) {
        foreach (XmlElement element in manifestPropertyCollection) {
          // Element names are lower-cased before matching. Names other than these two are ignored,
          // and a later duplicate overwrites an earlier value.
          switch (element.Name.ToLower()) {
            case "productname":
              this._ProductName = element.InnerText;
              break;
            case "distributorname":
              this._DistributorName = element.InnerText;
              break;
          }
        }
      }
    }

    /// <summary>
    /// Processes this instance.
    /// </summary>
    public void Execute() {
      //do nothing, we perform all actions in "PrepareExecution"
    }

    /// <summary>
    /// Called when [error].
    /// </summary>
    public void OnError() {
      //do nothing.
    }

    /// <summary>
    /// Performs the logic before actual processing begins.
    /// </summary>
    public void PrepareExecution() {
      // When the executing assembly's file name begins with waiterProcessName, the hand-off is
      // skipped, so the extracted waiter copy never relaunches itself.
      if (System.IO.Path.GetFileName(Assembly.GetExecutingAssembly().Location).StartsWith(waiterProcessName, StringComparison.InvariantCultureIgnoreCase)) {
        return;
      }

      string[] executableFilesRunning = Library.Common.GetRunningFileNames(this._ManifestExecutableFiles, false);
      string[] entryPointFilesRunning = Library.Common.GetRunningFileNames(this._ManifestEntryPointFiles, false);

      List<string> executableMutexNames = new List<string>();
      foreach (string filename in Library.Common.GetFileNamesNoExtension(this._ManifestExecutableFiles)) {
        // Each executable name without its extension becomes a session-local mutex name. For
        // example, "Client" becomes "Local\Client". The waiter receives this list as
        // MutexesToWait.
        executableMutexNames.Add(string.Format(@"Local\{0}", filename));
      }

      bool mutexCreated = false;
      // The mutex is created unowned and is never waited on; only whether this call created the
      // name matters. If another live handle already holds "WaitApplication_" plus the application
      // id, mutexCreated is false and the method returns without starting a second waiter.
      Mutex mutex = new Mutex(false, string.Format(CultureInfo.InvariantCulture, @"WaitApplication_{0}", this.taskToProcess.Manifest.Application.ApplicationId), out mutexCreated);
      try {
        if (!mutexCreated) {
          return;
        }

        string[] commandLineArguments = System.Environment.GetCommandLineArgs();
        // The flag is true if any command-line argument equals "/standalone", compared
        // case-insensitively.
        bool standaloneFlag = !string.IsNullOrEmpty(System.Array.Find<string>(commandLineArguments, delegate (string item) {
          return string.Compare(item, "/standalone", true) == 0;
        }));

        if (!System.IO.Directory.Exists(this.TargetDirectory)) {
          Library.Common.CreateFolder(this.TargetDirectory);
        }

        string waiterProcessPath = Library.Common.ExtractResourceStream(string.Format("SyteVia.ClientUpdater.ActivationProcessors.{0}", waiterProcessExeFileName), this.TargetDirectory, waiterProcessExeFileName);
        string waiterProcessBatch = Library.Common.ExtractResourceStream("SyteVia.ClientUpdater.ActivationProcessors.waitForExecutablesExit.bat", this.TargetDirectory, "waitForExecutablesExit.bat");
        string requiredFilesList = Library.Common.ExtractResourceStream("SyteVia.ClientUpdater.ActivationProcessors.RequiredFiles.txt", this.TargetDirectory, "RequiredFiles.txt");

        // Each extracted file must exist. Any failure throws here, before the starter file is
        // written or anything is launched.
        if (string.IsNullOrEmpty(waiterProcessPath) || !System.IO.File.Exists(waiterProcessPath)) {
          throw new ApplicationException("Failed to extract client updater waiter process.");
        }
        if (string.IsNullOrEmpty(waiterProcessBatch) || !File.Exists(waiterProcessBatch)) {
          throw new ApplicationException("Failed to extract client updater waiter batch.");
        }
        if (string.IsNullOrEmpty(requiredFilesList) || !File.Exists(requiredFilesList)) {
          throw new ApplicationException("Failed to extract client updater required files list.");
        }

        string waiterProcessStarterFullPath = Path.Combine(this.TargetDirectory, waiterProcessStarterFileName);
        LaunchParms requestData = new LaunchParms(
          executableFilesRunning,
          entryPointFilesRunning
        ) {
          MutexesToWait = executableMutexNames,
          HostWorkingDirectory = this.CurrentDirectory,
          StandaloneMode = standaloneFlag,
          ProductName = this._ProductName,
          DistributorName = this._DistributorName,
        };
        // The saved starter file is the batch's first argument, so it must be written before
        // Process.Start.
        requestData.Save(waiterProcessStarterFullPath);

        // The host's configuration file is copied under the waiter's config name, so the waiter
        // executable reads the same settings.
        Library.Common.CopyLocalFile(Path.GetFileName(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile), this.TargetDirectory, waiterProcessConfigFileName);

        if (string.Compare(this.TargetDirectory, this.CurrentDirectory, true) != 0) {
          //copy the required files and have the batch delete them afterwards.
          string[] requiredFiles = System.IO.File.ReadAllLines(requiredFilesList);
          // A "del" line is added only for a file that copied successfully. The leading blank line
          // keeps the first command off the batch's last existing line.
          if (requiredFiles != null && requiredFiles.Length > 0) {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine();
            foreach (var file in requiredFiles) {
              if (!string.IsNullOrEmpty(file)) {
                var fullFilePath = Library.Common.CopyLocalFile(file, this.TargetDirectory);
                if (!string.IsNullOrEmpty(fullFilePath) && File.Exists(fullFilePath)) {
                  sb.AppendLine(string.Format("del {0}", file));
                }
              }
            }
            if (sb.Length > 0) {
              try {
                // If the append fails, the error is swallowed. The copied files then remain in the
                // target directory.
                File.AppendAllText(waiterProcessBatch, sb.ToString());
              }
              catch {
              }
            }
          }
        }

        // The arguments are the quoted starter path, the application id, the manifest's Mandatory
        // value and the string from AppendDebugRequestedString, in that order.
        Process.Start(new ProcessStartInfo(waiterProcessBatch) {
          WorkingDirectory = this.TargetDirectory,
          Arguments = string.Format(CultureInfo.InvariantCulture, @"""{0}"" {1} {2} {3}", waiterProcessStarterFullPath, this.taskToProcess.Manifest.Application.ApplicationId, this.taskToProcess.Manifest.Mandatory, Library.Common.AppendDebugRequestedString()),
          WindowStyle = ProcessWindowStyle.Hidden,
          CreateNoWindow = true,
          UseShellExecute = false,
          Verb = "runas"
        });

        // Every path that reaches this point throws, so callers always see a paused activation
        // after the batch starts. The finally block still disposes the mutex.
        throw new ActivationPausedException();

      }
      finally {
        if (mutex != null) {
          // Closing this handle frees the name once no other handle holds it, so a later call can
          // create it again.
          mutex.Dispose();
        }
      }
    }

    #endregion
  }
}
