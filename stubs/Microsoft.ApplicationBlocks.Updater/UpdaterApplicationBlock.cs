// Stand-in: a small working replacement for Microsoft's Updater Application Block 2.0, which no
// registry serves. It holds only the members that the client updater and its example host call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.ApplicationBlocks.Updater.Activator;
using Microsoft.ApplicationBlocks.Updater.Configuration;

namespace Microsoft.ApplicationBlocks.Updater.Configuration {
  /// <summary>
  /// One activation task of a manifest.
  /// </summary>
  public class ActivationProcessorProviderData {
    /// <summary>
    /// The processor's type name and its assembly ("Type, Assembly").
    /// </summary>
    [XmlAttribute("type")]
    public string TypeName { get; set; }
  }
}

namespace Microsoft.ApplicationBlocks.Updater.Activator {
  /// <summary>
  /// Thrown by a processor to pause the activation.
  /// </summary>
  public class ActivationPausedException : Exception {
  }
}

namespace Microsoft.ApplicationBlocks.Updater {
  /// <summary>
  /// A processor of a manifest's activation task.
  /// </summary>
  public interface IActivationProcessor {
    void Init(ActivationProcessorProviderData config, UpdaterTask task);
    void PrepareExecution();
    void Execute();
    void OnError();
  }

  /// <summary>
  /// The update being activated.
  /// </summary>
  public class UpdaterTask {
    public UpdaterTask(Manifest manifest) {
      this.Manifest = manifest;
    }

    public Manifest Manifest { get; private set; }
  }

  /// <summary>
  /// The application that a manifest updates.
  /// </summary>
  public class ApplicationManifest {
    [XmlAttribute("applicationId")]
    public string ApplicationId { get; set; }

    [XmlAttribute("entryPoint")]
    public string EntryPoint { get; set; }
  }

  /// <summary>
  /// An update's manifest.
  /// </summary>
  [XmlRoot("manifest")]
  public class Manifest {
    #region Properties

    [XmlAttribute("mandatory")]
    public bool Mandatory { get; set; }

    [XmlElement("application")]
    public ApplicationManifest Application { get; set; }

    [XmlArray("files"), XmlArrayItem("file")]
    public string[] Files { get; set; }

    [XmlArray("activationProcess"), XmlArrayItem("task")]
    public ActivationProcessorProviderData[] ActivationProcessors { get; set; }

    /// <summary>
    /// The manifest's other elements.
    /// </summary>
    [XmlAnyElement]
    public XmlElement[] Elements { get; set; }

    #endregion

    #region Implementation of Public Methods

    /// <summary>
    /// Reads a manifest from its file.
    /// </summary>
    public static Manifest Load(string path) {
      using (FileStream stream = File.OpenRead(path)) {
        return (Manifest)new XmlSerializer(typeof(Manifest)).Deserialize(stream);
      }
    }

    /// <summary>
    /// Writes the manifest to a file.
    /// </summary>
    public void Save(string path) {
      using (FileStream stream = File.Create(path)) {
        new XmlSerializer(typeof(Manifest)).Serialize(stream, this);
      }
    }

    #endregion
  }

  /// <summary>
  /// Activates an application's updates.
  /// </summary>
  public class ApplicationUpdaterManager {
    private readonly string applicationId;

    private ApplicationUpdaterManager(string applicationId) {
      this.applicationId = applicationId;
    }

    /// <summary>
    /// The file that keeps the application's pending update.
    /// </summary>
    private string PendingFile {
      get {
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, string.Format("{0}.pending", this.applicationId));
      }
    }

    /// <summary>
    /// Gets the updater of an application.
    /// </summary>
    public static ApplicationUpdaterManager GetUpdater(string applicationId) {
      return new ApplicationUpdaterManager(applicationId);
    }

    /// <summary>
    /// Runs the manifests' activation tasks; returns true when an activation paused.
    /// </summary>
    public bool Activate(Manifest[] manifests) {
      bool paused = false;
      foreach (Manifest manifest in manifests) {
        List<IActivationProcessor> processors = new List<IActivationProcessor>();
        try {
          foreach (ActivationProcessorProviderData task in manifest.ActivationProcessors) {
            IActivationProcessor processor = (IActivationProcessor)System.Activator.CreateInstance(GetProcessorType(task.TypeName));
            processors.Add(processor);
            processor.Init(task, new UpdaterTask(manifest));
          }
          processors.ForEach(delegate (IActivationProcessor processor) { processor.PrepareExecution(); });
          processors.ForEach(delegate (IActivationProcessor processor) { processor.Execute(); });
        } catch (ActivationPausedException) {
          manifest.Save(this.PendingFile);
          paused = true;
        } catch {
          processors.ForEach(delegate (IActivationProcessor processor) { processor.OnError(); });
          throw;
        }
      }
      return paused;
    }

    /// <summary>
    /// Activates the pending update again and drops it once its activation has ended.
    /// </summary>
    public void ResumePendingUpdates() {
      if (File.Exists(this.PendingFile) && !this.Activate(new Manifest[] { Manifest.Load(this.PendingFile) })) {
        File.Delete(this.PendingFile);
      }
    }

    /// <summary>
    /// Finds a processor's type in the entry assembly, else in the assembly that the task names.
    /// </summary>
    private static Type GetProcessorType(string typeName) {
      Assembly entryAssembly = Assembly.GetEntryAssembly();
      Type type = entryAssembly == null ? null : entryAssembly.GetType(typeName.Split(',')[0].Trim());
      return type ?? Type.GetType(typeName, true);
    }
  }
}
