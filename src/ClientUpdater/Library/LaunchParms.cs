using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace SyteVia.ClientUpdater.Library {
  /// <summary>
  /// The parameters that the activation processor hands to the waiter process.
  /// </summary>
  public class LaunchParms {
    #region Constructors

    /// <summary>
    /// Creates empty parameters, for the serializer.
    /// </summary>
    public LaunchParms() {
    }

    /// <summary>
    /// Creates the parameters of the running executables and entry points.
    /// </summary>
    public LaunchParms(string[] executableFilesRunning, string[] entryPointFilesRunning) {
      // MutexesToWait is left null here. The waiter calls Exists on it, so it must be set before
      // Save.
      this.ExecutableFilesRunning = executableFilesRunning;
      this.EntryPointFilesRunning = entryPointFilesRunning;
    }

    #endregion

    #region Properties

    /// <summary>
    /// The manifest's executables that were running.
    /// </summary>
    public string[] ExecutableFilesRunning { get; set; }

    /// <summary>
    /// The entry points that were running, to be started again.
    /// </summary>
    public string[] EntryPointFilesRunning { get; set; }

    /// <summary>
    /// The mutexes that must be released before the activation goes on.
    /// </summary>
    public List<string> MutexesToWait { get; set; }

    /// <summary>
    /// The host's folder, where the entry points are started from.
    /// </summary>
    public string HostWorkingDirectory { get; set; }

    /// <summary>
    /// Whether the host ran standalone, so that nothing is started again.
    /// </summary>
    public bool StandaloneMode { get; set; }

    /// <summary>
    /// The product's name.
    /// </summary>
    public string ProductName { get; set; }

    /// <summary>
    /// The distributor's name.
    /// </summary>
    public string DistributorName { get; set; }

    #endregion

    #region Implementation of Public Methods

    /// <summary>
    /// Writes the parameters to a file.
    /// </summary>
    public void Save(string path) {
      // File.Create replaces an existing file. A null property is left out of the XML and comes
      // back null from Load.
      using (FileStream stream = File.Create(path)) {
        new XmlSerializer(typeof(LaunchParms)).Serialize(stream, this);
      }
    }

    /// <summary>
    /// Reads the parameters from a file.
    /// </summary>
    public static LaunchParms Load(string path) {
      // A missing file throws FileNotFoundException, which the waiter reports with exit code 1.
      using (FileStream stream = File.OpenRead(path)) {
        // The serializer uses the parameterless constructor, so every value comes from the file.
        return (LaunchParms)new XmlSerializer(typeof(LaunchParms)).Deserialize(stream);
      }
    }

    #endregion
  }
}
