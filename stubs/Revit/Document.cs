/*
 * Stand-in for the Revit host API (RevitAPI): the application, documents, Revit files on disk,
 * opening options, worksharing and the failures raised while a file opens.
 *
 * Revit files for this stand-in (.rvt, .rfa, .rte): the whole file is one JSON object, e.g.
 *   { "Format": "2024", "IsWorkshared": true, "IsCentral": true, "IsLocal": false,
 *     "IsCreatedLocal": false, "IsSavedInLaterVersion": false, "Username": "jdoe",
 *     "OpenWarnings": [ "Room is not in a properly enclosed region" ] }
 * "Format" (the Revit version that saved the file) is a string and is required. The other fields
 * are optional (false / null / none when absent). A missing file, a file that is not a JSON
 * object, or one without a string "Format" is not a Revit file: BasicFileInfo.Extract throws
 * Autodesk.Revit.Exceptions.InvalidOperationException. "OpenWarnings" are the warnings the host
 * raises through Application.FailuresProcessing when it opens the file.
 *
 * What the host did is recorded, in order, as plain text lines: Document.RecordedActions holds the
 * lines of one document ("Open (Audit=..., DetachFromCentralOption=..., Worksets=...)", "Save",
 * "SynchronizeWithCentral (RelinquishAll=...)", "Close (SaveModified=...)",
 * "Transaction 'name' Committed" / "RolledBack"); Application.RecordedActions holds the lines of
 * every document, each followed by ": " and the document's path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.ApplicationServices
{
    public enum LanguageType
    {
        English_USA,
        Spanish
    }

    public class Application
    {
        public string VersionNumber { get; set; } = "2024";
        public string Username { get; set; } = Environment.UserName;
        public LanguageType Language { get; set; } = LanguageType.English_USA;
        public AddInId ActiveAddInId { get; } = new AddInId(Guid.Empty);

        /// <summary>The open documents.</summary>
        public DocumentSet Documents { get; } = new DocumentSet();

        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing;

        /// <summary>Stand-in only: every document action of this session, in order (see the top of Document.cs).</summary>
        public List<string> RecordedActions { get; } = new List<string>();

        internal UIDocument ActiveUIDocument;

        internal void RaiseFailuresProcessing(FailuresAccessor accessor)
        {
            FailuresProcessing?.Invoke(this, new FailuresProcessingEventArgs(accessor));
        }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class FailuresProcessingEventArgs : EventArgs
    {
        private readonly FailuresAccessor accessor;
        internal FailuresProcessingEventArgs(FailuresAccessor accessor) { this.accessor = accessor; }
        public FailuresAccessor GetFailuresAccessor() => accessor;
    }
}

namespace Autodesk.Revit.DB
{
    public class AddInId
    {
        private readonly Guid guid;
        public AddInId(Guid guid) { this.guid = guid; }
        public Guid GetGUID() => guid;
    }

    public class ElementSet { }

    public class CategorySet { }

    public class DocumentSet : IEnumerable<Document>
    {
        internal readonly List<Document> Items = new List<Document>();
        public IEnumerator<Document> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    /// <summary>Reads the stand-in Revit file format described at the top of this file.</summary>
    internal static class RevitFileFormat
    {
        internal static JObject Read(string path)
        {
            JObject header;
            try
            {
                header = JObject.Parse(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException($"'{path}' is not a Revit file: {ex.Message}");
            }
            if (header["Format"]?.Type != JTokenType.String)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException($"'{path}' is not a Revit file: no Format.");
            return header;
        }
    }

    public class BasicFileInfo
    {
        private BasicFileInfo() { }

        public static BasicFileInfo Extract(string file)
        {
            JObject h = RevitFileFormat.Read(file);
            return new BasicFileInfo
            {
                Format = (string)h["Format"],
                IsWorkshared = (bool?)h["IsWorkshared"] ?? false,
                IsCentral = (bool?)h["IsCentral"] ?? false,
                IsLocal = (bool?)h["IsLocal"] ?? false,
                IsCreatedLocal = (bool?)h["IsCreatedLocal"] ?? false,
                IsSavedInLaterVersion = (bool?)h["IsSavedInLaterVersion"] ?? false,
                Username = (string)h["Username"]
            };
        }

        public bool IsValidObject => true;
        public string Format { get; private set; }
        public bool IsWorkshared { get; private set; }
        public bool IsCentral { get; private set; }
        public bool IsLocal { get; private set; }
        public bool IsCreatedLocal { get; private set; }
        public bool IsSavedInLaterVersion { get; private set; }
        public string Username { get; private set; }
    }

    public class ModelPath
    {
        internal ModelPath(string userVisiblePath) { UserVisiblePath = userVisiblePath; }
        internal string UserVisiblePath { get; }
        public Guid GetModelGUID() => Guid.Empty;
    }

    public class FilePath : ModelPath
    {
        public FilePath(string path) : base(path) { }
    }

    public static class ModelPathUtils
    {
        public static ModelPath ConvertUserVisiblePathToModelPath(string strPath) => new FilePath(strPath);
    }

    public static class WorksharingUtils
    {
        /// <summary>Writes a copy of the central file at targetPath, marked as a local file (IsCentral false, IsLocal and IsCreatedLocal true).</summary>
        public static void CreateNewLocal(ModelPath sourcePath, ModelPath targetPath)
        {
            JObject header = RevitFileFormat.Read(sourcePath.UserVisiblePath);
            header["IsCentral"] = false;
            header["IsLocal"] = true;
            header["IsCreatedLocal"] = true;
            File.WriteAllText(targetPath.UserVisiblePath, header.ToString());
        }
    }

    public enum DetachFromCentralOption
    {
        DoNotDetach,
        DetachAndPreserveWorksets,
        DetachAndDiscardWorksets,
        ClearTransmittedSaveAsNewCentral
    }

    public enum WorksetConfigurationOption
    {
        OpenAllWorksets,
        CloseAllWorksets,
        OpenLastViewed
    }

    public class WorksetConfiguration
    {
        public WorksetConfiguration(WorksetConfigurationOption option) { Option = option; }

        /// <summary>Stand-in only: the option it was made with, so a test can read it.</summary>
        public WorksetConfigurationOption Option { get; }
    }

    public class OpenOptions
    {
        private WorksetConfiguration worksets;
        public bool Audit { get; set; }
        public DetachFromCentralOption DetachFromCentralOption { get; set; }
        public void SetOpenWorksetsConfiguration(WorksetConfiguration config) { worksets = config; }
        public WorksetConfiguration GetOpenWorksetsConfiguration() => worksets;
    }

    public enum OpenConflictScenario
    {
        Rollback,
        Relinquished,
        OutOfDate,
        VersionArchived
    }

    public enum OpenConflictResult
    {
        KeepLocalChanges,
        DiscardLocalChangesAndOpenLatestVersion,
        DetachFromCentral,
        Cancel
    }

    public interface IOpenFromCloudCallback
    {
        OpenConflictResult OnOpenConflict(OpenConflictScenario scenario);
    }

    public class DefaultOpenFromCloudCallback : IOpenFromCloudCallback
    {
        public virtual OpenConflictResult OnOpenConflict(OpenConflictScenario scenario)
            => OpenConflictResult.DiscardLocalChangesAndOpenLatestVersion;
    }

    public class TransactWithCentralOptions { }

    public class RelinquishOptions
    {
        public RelinquishOptions(bool relinquishEverything)
        {
            StandardWorksets = ViewWorksets = FamilyWorksets = UserWorksets = CheckedOutElements = relinquishEverything;
        }
        public bool StandardWorksets { get; set; }
        public bool ViewWorksets { get; set; }
        public bool FamilyWorksets { get; set; }
        public bool UserWorksets { get; set; }
        public bool CheckedOutElements { get; set; }
    }

    public class SynchronizeWithCentralOptions
    {
        private RelinquishOptions relinquish;
        public void SetRelinquishOptions(RelinquishOptions options) { relinquish = options; }
        public RelinquishOptions GetRelinquishOptions() => relinquish;
    }

    /// <summary>A document opened by the stand-in host from a file in the format described at the top of this file.</summary>
    public class Document
    {
        internal Document(Application application, string pathName, JObject header, OpenOptions openOptions)
        {
            Application = application;
            PathName = pathName;
            Title = System.IO.Path.GetFileNameWithoutExtension(pathName);
            IsWorkshared = (bool?)header["IsWorkshared"] ?? false;
            OpenOptions = openOptions;
            Create = new Autodesk.Revit.Creation.Document(this);
            UIDocument = new UIDocument(this);
        }

        internal UIDocument UIDocument { get; }

        public Application Application { get; }
        public string PathName { get; }
        public string Title { get; }
        public bool IsModelInCloud => false;
        public bool IsWorkshared { get; }
        public bool IsReadOnly { get; set; }
        public bool IsReadOnlyFile { get; set; }
        /// <summary>False once the document is closed.</summary>
        public bool IsValidObject { get; private set; } = true;
        public View ActiveView => null;
        public Autodesk.Revit.Creation.Document Create { get; }

        /// <summary>Stand-in only: the options the document was opened with.</summary>
        public OpenOptions OpenOptions { get; }

        /// <summary>Stand-in only: what the host did with this document, in order (see the top of Document.cs).</summary>
        public List<string> RecordedActions { get; } = new List<string>();

        internal void Record(string action)
        {
            RecordedActions.Add(action);
            Application.RecordedActions.Add($"{action}: {PathName}");
        }

        /// <summary>The stand-in document holds no elements.</summary>
        public Element GetElement(ElementId id) => null;
        public Element GetElement(Reference reference) => null;

        public ModelPath GetCloudModelPath()
            => throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is not a cloud model.");

        public void Save()
        {
            if (IsReadOnly || IsReadOnlyFile)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is read-only.");
            Record("Save");
        }

        public void SynchronizeWithCentral(TransactWithCentralOptions transactOptions, SynchronizeWithCentralOptions syncOptions)
        {
            if (!IsWorkshared)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is not workshared.");
            RelinquishOptions r = syncOptions?.GetRelinquishOptions();
            bool all = r != null && r.StandardWorksets && r.ViewWorksets && r.FamilyWorksets && r.UserWorksets && r.CheckedOutElements;
            Record($"SynchronizeWithCentral (RelinquishAll={all})");
        }

        /// <summary>The active document cannot be closed, as in Revit.</summary>
        public bool Close(bool saveModified)
        {
            if (Application.ActiveUIDocument?.Document == this)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The active document cannot be closed.");
            Record($"Close (SaveModified={saveModified})");
            Application.Documents.Items.Remove(this);
            IsValidObject = false;
            return true;
        }
    }

    public enum TransactionStatus
    {
        Uninitialized,
        Started,
        RolledBack,
        Committed
    }

    /// <summary>Records "Transaction 'name' Committed", or "RolledBack" when disposed while started.</summary>
    public class Transaction : IDisposable
    {
        private readonly Document document;
        private string name;
        private TransactionStatus status = TransactionStatus.Uninitialized;

        public Transaction(Document document) { this.document = document; }

        public TransactionStatus Start(string transactionName)
        {
            name = transactionName;
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            document.Record($"Transaction '{name}' Committed");
            return status = TransactionStatus.Committed;
        }

        public void Dispose()
        {
            if (status != TransactionStatus.Started) return;
            document.Record($"Transaction '{name}' RolledBack");
            status = TransactionStatus.RolledBack;
        }
    }

    public enum FailureSeverity
    {
        None,
        Warning,
        Error,
        DocumentCorruption
    }

    public enum FailureProcessingResult
    {
        Continue,
        ProceedWithCommit,
        ProceedWithRollBack,
        WaitForUserInput
    }

    public class FailureDefinitionId
    {
        public FailureDefinitionId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
        public static bool operator ==(FailureDefinitionId a, FailureDefinitionId b) => a?.Guid == b?.Guid;
        public static bool operator !=(FailureDefinitionId a, FailureDefinitionId b) => !(a == b);
        public override bool Equals(object obj) => obj is FailureDefinitionId other && other.Guid == Guid;
        public override int GetHashCode() => Guid.GetHashCode();
    }

    public static class BuiltInFailures
    {
        public static class LinkFailures
        {
            public static FailureDefinitionId LinkedFileOpenInOtherDoc { get; } = new FailureDefinitionId(new Guid("6c2f0a52-3b1e-4c55-9a0e-1f6d2b7c8e01"));
        }
    }

    public class FailureMessageAccessor
    {
        private readonly FailureDefinitionId id;
        private readonly string description;
        internal FailureMessageAccessor(FailureDefinitionId id, string description, FailureSeverity severity)
        {
            this.id = id;
            this.description = description;
            Severity = severity;
        }
        internal FailureSeverity Severity { get; }
        public FailureDefinitionId GetFailureDefinitionId() => id;
        public string GetDescriptionText() => description;
    }

    public class FailuresAccessor
    {
        private readonly List<FailureMessageAccessor> messages;
        internal FailuresAccessor(IEnumerable<FailureMessageAccessor> messages) { this.messages = messages.ToList(); }
        public IList<FailureMessageAccessor> GetFailureMessages() => messages.ToList();
        public IList<FailureMessageAccessor> GetFailureMessages(FailureSeverity severity) => messages.Where(m => m.Severity == severity).ToList();
        public void DeleteWarning(FailureMessageAccessor failure) { messages.Remove(failure); }
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }
}
