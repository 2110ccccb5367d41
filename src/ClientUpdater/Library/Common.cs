using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Microsoft.ApplicationBlocks.Updater;

namespace SyteVia.ClientUpdater.Library {
  /// <summary>
  /// Helpers of the client updater's activation.
  /// </summary>
  public static class Common {
    #region Manifest

    /// <summary>
    /// Gets the application's entry point file.
    /// </summary>
    public static string[] GetManifestEntryPoints(Manifest manifest) {
      // A null or empty entry point gives an empty array, so callers can loop without a null
      // check.
      return string.IsNullOrEmpty(manifest.Application.EntryPoint) ? new string[0] : new string[] { manifest.Application.EntryPoint };
    }

    /// <summary>
    /// Gets the manifest's files that end in .exe.
    /// </summary>
    public static string[] GetManifestExecutables(Manifest manifest) {
      // Null Files gives an empty result; the match ignores case, so "Setup.EXE" counts.
      return Array.FindAll(manifest.Files ?? new string[0], delegate (string file) {
        return file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
      });
    }

    /// <summary>
    /// Gets the manifest's other elements.
    /// </summary>
    public static List<XmlElement> GetManifestProperties(Manifest manifest) {
      // The list is a new copy, so callers can change it without touching the manifest's array;
      // null Elements gives an empty list.
      return new List<XmlElement>(manifest.Elements ?? new XmlElement[0]);
    }

    #endregion

    #region Files and Processes

    /// <summary>
    /// Gets those of the files that a running process was started from.
    /// </summary>
    public static string[] GetRunningFileNames(string[] fileNames, bool includeCurrentProcess) {
      int currentProcessId = Process.GetCurrentProcess().Id;
      // Processes are matched by file name without extension: "bin\App.exe" matches processes
      // named "App". A null list gives an empty result.
      return Array.FindAll(fileNames ?? new string[0], delegate (string fileName) {
        return Array.Exists(Process.GetProcessesByName(Path.GetFileNameWithoutExtension(fileName)), delegate (Process process) {
          // Without includeCurrentProcess, a program that checks its own name does not count
          // itself as running.
          return includeCurrentProcess || process.Id != currentProcessId;
        });
      });
    }

    /// <summary>
    /// Gets the file names without their extensions.
    /// </summary>
    public static string[] GetFileNamesNoExtension(string[] fileNames) {
      // A null list gives an empty array.
      return Array.ConvertAll(fileNames ?? new string[0], Path.GetFileNameWithoutExtension);
    }

    /// <summary>
    /// Creates a folder.
    /// </summary>
    public static void CreateFolder(string path) {
      Directory.CreateDirectory(path);
    }

    /// <summary>
    /// Writes a resource of the client updater's assembly to a file; null when there is no such resource.
    /// </summary>
    public static string ExtractResourceStream(string resourceName, string targetDirectory, string fileName) {
      using (Stream resource = typeof(Common).Assembly.GetManifestResourceStream(resourceName)) {
        // A missing resource returns before any file is created, so no empty file is left behind.
        if (resource == null) {
          return null;
        }
        string filePath = Path.Combine(targetDirectory, fileName);
        // File.Create replaces a file that already exists.
        using (FileStream file = File.Create(filePath)) {
          resource.CopyTo(file);
        }
        return filePath;
      }
    }

    /// <summary>
    /// Copies a file of the assembly's folder to a folder; null when it does not exist.
    /// </summary>
    public static string CopyLocalFile(string fileName, string targetDirectory) {
      return CopyLocalFile(fileName, targetDirectory, fileName);
    }

    /// <summary>
    /// Copies a file of the assembly's folder to a folder under another name; null when it does not exist.
    /// </summary>
    public static string CopyLocalFile(string fileName, string targetDirectory, string targetFileName) {
      // The source is looked up next to this library's assembly, not in the working directory.
      string sourcePath = Path.Combine(Path.GetDirectoryName(typeof(Common).Assembly.Location), fileName);
      if (!File.Exists(sourcePath)) {
        return null;
      }
      string targetPath = Path.Combine(targetDirectory, targetFileName);
      // An existing target file is overwritten.
      File.Copy(sourcePath, targetPath, true);
      return targetPath;
    }

    /// <summary>
    /// Gets "/debug" when the running program was started with /debug.
    /// </summary>
    public static string AppendDebugRequestedString() {
      // The match ignores case, so "/DEBUG" counts. The result is empty rather than null, so it
      // can be appended directly.
      return Array.Exists(Environment.GetCommandLineArgs(), delegate (string item) {
        return string.Compare(item, "/debug", true) == 0;
      }) ? "/debug" : string.Empty;
    }

    #endregion
  }
}
