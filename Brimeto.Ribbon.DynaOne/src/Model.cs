/*
 * Drives a batch run of one Dynamo script over a list of Revit project, family and template files,
 * and builds a report of what each run produced. Files are added from the open session, a file
 * dialog or a drag-and-drop, then filtered by type, backup status and version before they can be
 * included. Starting a run fills ProcessQueue, and each step opens the next file, syncs or saves
 * and closes the previous one, then runs Dynamo on the newly opened file. The Dynamo
 * EvaluationCompleted handler records results and either queues the next step through
 * RevitEventHandler or ends the run, so the loop moves forward only through these callbacks.
 * CurrentFile/PreviousFile and their UIDocuments hold the state shared between steps.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Text;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Brimeto.AuthAPI;
using Brimeto.Ribbon.Resources;
using Brimeto.AuthAPI.View;
using Brimeto.Ribbon.Utils;
using Brimeto.Ribbon;
using NORRALINUtils;
using Dynamo.Applications;
using Dynamo.Models;
using Dynamo.Graph;
using Dynamo.Graph.Workspaces;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Nodes.ZeroTouch;
using Dynamo.Engine;
using Dynamo.Graph.Nodes.CustomNodes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brimeto.Ribbon.DynaOne
{
    public class Model : NORRALINModel
    {
        private UIApplication uiApp;
        /// <summary>
        /// Replaced by GenerateDynamoRevitCommandData at each start, so it carries the script path
        /// and input mode chosen at that moment.
        /// </summary>
        private DynamoRevitCommandData DynRevitCommandData = new DynamoRevitCommandData();
        private int InitialDocumentCount;
        private UIDocument PreviousUIDocument;
        private UIDocument CurrentUIDocument;
        private RevitFile CurrentFile;
        private RevitFile PreviousFile;

        private string RevitVersion;
        private int RevitVersionAsInt;

        #region Constructor
        /// <summary>
        /// Each command only forwards to a Do method; StartProcess is queued by name on
        /// RevitEventHandler rather than run directly, and the string matches DoStartProcess, which
        /// takes the UIApplication the handler supplies.
        /// </summary>
        public Model()
        {
            Browse = new SimpleRelayCommand(o => DoBrowseDynamoScript());

            AddFilesButtonCommand = new SimpleRelayCommand(o => DoAddFilesButtonCommand());

            AddFilesDropCommand = new SimpleRelayCommand(o => DoAddFilesDropCommand(o));

            StartProcess = new SimpleRelayCommand(o => RevitEventHandler.EnqueueModelMethod("DoStartProcess"));

            ProcessNext = new SimpleRelayCommand(o => DoProcessNext());

            AbortProcess = new SimpleRelayCommand(o => DoAbortProcess());

            CreateReport = new SimpleRelayCommand(o => DoCreateReport());

            CloseWindow = new SimpleRelayCommand(o => DoCloseWindow());
        }
        #endregion

        #region Methods
        public override Autodesk.Revit.UI.Result Initialise(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            uiApp = commandData.Application;

            // VersionNumber is a string such as "2024"; if it does not parse, RevitVersionAsInt
            // stays 0, and AddFiles then rejects every file it is given.
            RevitVersion = commandData.Application.Application.VersionNumber;
            int i;
            int.TryParse(RevitVersion, out i);
            if (i != 0) RevitVersionAsInt = i;

            if (commandData.Application.ActiveUIDocument != null)
            {
                Document doc = commandData.Application.ActiveUIDocument.Document;

                // The active document is added first, flagged true; other open documents follow,
                // flagged false, skipping unsaved ones (empty PathName) and any with the active
                // document's path.
                AddFile(new RevitFile(doc, true));

                // Add other open docs to list
                foreach (Document otherDoc in commandData.Application.Application.Documents)
                {
                    if (!string.IsNullOrWhiteSpace(otherDoc.PathName) && otherDoc.PathName != doc.PathName)
                    {
                        AddFile(new RevitFile(otherDoc, false));
                    }
                }
            }

            InitialDocumentCount = ProcessQueue.Count;

            return Result.Succeeded;
        }
        #endregion

        #region Handle opening errors
        // Method for handling failures while opening the file
        private void Application_OpenFailuresProcessing(object sender, FailuresProcessingEventArgs e)
        {
            FailuresAccessor failuresAccessor = e.GetFailuresAccessor();

            // Only warning-severity messages are read. Each is kept as "(id) description" for the
            // file's OpenWarnings and then deleted, so it does not stop the open.
            List<FailureMessageAccessor> warnings = failuresAccessor.GetFailureMessages(FailureSeverity.Warning).ToList();

            // Get messages from each warning message
            foreach (FailureMessageAccessor msg in warnings)
            {
                string dialog = $"({msg.GetFailureDefinitionId()}) {msg.GetDescriptionText()}";
                ShownDialogs.Add(dialog);

                failuresAccessor.DeleteWarning(msg);
            }
        }
        
        /// <summary>
        /// Cleared before each open and filled by the failure and dialog handlers; OpenCurrent
        /// joins it into the opened file's OpenWarnings.
        /// </summary>
        private ObservableCollection<string> shownDialogs = new ObservableCollection<string>();
        public ObservableCollection<string> ShownDialogs
        {
            get
            {
                return shownDialogs;
            }
            private set
            {
                if (object.Equals(shownDialogs, value)) return;

                shownDialogs = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Dialogs whose id is in the list are answered with CommandLink2; every other dialog id is
        /// only recorded in ShownDialogs, and its result is not overridden.
        /// </summary>
        private void WarningSwallower(object sender, DialogBoxShowingEventArgs e)
        {
            string[] ignoredDialogs = { "TaskDialog_Unresolved_References", "Dialog_Revit_DocWarnDialog" };

            if (ignoredDialogs.Contains(e.DialogId))
                e.OverrideResult((int)TaskDialogResult.CommandLink2);
            else
                ShownDialogs.Add(e.DialogId);
        }
        #endregion

        #region Commands
        private ICommand browse;
        public ICommand Browse
        {
            get
            {
                return browse;
            }
            private set
            {
                if (object.Equals(browse, value)) return;

                browse = value;
                NotifyPropertyChanged();
            }
        }
        /// <summary>
        /// The dialog starts in the folder of the last saved script path, or in My Documents when
        /// none is stored.
        /// </summary>
        public void DoBrowseDynamoScript()
        {
            string defaultDirectory;
            string path = AppInfo.Settings.GetProductSetting("DynamoPath");
            if (string.IsNullOrWhiteSpace(path))
            {
                defaultDirectory = System.Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            }
            else
            {
                defaultDirectory = System.IO.Path.GetDirectoryName(path);
            }

            Microsoft.Win32.OpenFileDialog op = new Microsoft.Win32.OpenFileDialog
            {
                Title = LocalisedTexts.SelectDynamoScript,
                InitialDirectory = defaultDirectory,
                Filter = "Dynamo files (*.dyn)|*.dyn"
            };
            if (op.ShowDialog() == true)
            {
                // Assigning DynamoPath validates the pick; the value saved afterwards is the
                // property, so an invalid pick stores the previous path again instead of the
                // chosen one.
                DynamoPath = op.FileName;
                AppInfo.Settings.SetProductSetting("DynamoPath", DynamoPath);
            }
        }

        private ICommand addFilesButtonCommand;
        public ICommand AddFilesButtonCommand
        {
            get
            {
                return addFilesButtonCommand;
            }
            private set
            {
                if (object.Equals(addFilesButtonCommand, value)) return;

                addFilesButtonCommand = value;
                NotifyPropertyChanged();
            }
        }
        public void DoAddFilesButtonCommand()
        {
            ShowAddFilesDialog();
        }

        private ICommand addFilesDropCommand;
        public ICommand AddFilesDropCommand
        {
            get
            {
                return addFilesDropCommand;
            }
            private set
            {
                if (object.Equals(addFilesDropCommand, value)) return;

                addFilesDropCommand = value;
                NotifyPropertyChanged();
            }
        }
        /// <summary>
        /// Anything that is not a WPF IDataObject carrying FileDrop data is ignored.
        /// </summary>
        public void DoAddFilesDropCommand(object inObject)
        {
            if (inObject is not IDataObject data)
                return;

            if (data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] droppedPaths = (string[])data.GetData(DataFormats.FileDrop);
                List<string> fileList = new List<string>();

                foreach (string path in droppedPaths)
                {
                    bool isFolder = Directory.Exists(path);

                    if (isFolder)
                    {
                        // A dropped folder contributes every file in it and its subfolders,
                        // whatever the extension; AddFiles later keeps only .rvt, .rfa and .rte.
                        string[] files = Directory.GetFiles(path, "*.*", SearchOption.AllDirectories);

                        fileList.AddRange(files);
                    }
                    else
                    {
                        fileList.Add(path);
                    }
                }

                if (fileList.Count > 0)
                {
                    AddFiles(fileList.ToArray());
                }
            }
        }

        private ICommand startProcess;
        public ICommand StartProcess
        {
            get
            {
                return startProcess;
            }
            private set
            {
                if (object.Equals(startProcess, value)) return;

                startProcess = value;
                NotifyPropertyChanged();
            }
        }
        /// <summary>
        /// Runs inside the Revit event handler. Results from any earlier run are wiped first, then
        /// only files with Include set are queued.
        /// </summary>
        public void DoStartProcess(UIApplication uiApp)
        {
            Aborting = false;
            ProcessRunning = true;

            CleanPrevious();

            foreach (RevitFile file in RevitFiles)
            {
                // A file with no path shows an error and sets the abort flag; the loop and queuing
                // still go on, and DoProcessNextCallback sees the flag and ends the run instead of
                // opening anything.
                if (string.IsNullOrWhiteSpace(file.Path))
                {
                    ErrorDialog errDialog = new ErrorDialog();
                    errDialog.ShowDialog();

                    DoAbortProcess();
                }
            }

            foreach (RevitFile file in RevitFiles)
            {
                if (file.Include) ProcessQueue.Enqueue(file);
            }

            // With nothing included there is no step to start, and ProcessRunning stays true.
            if (ProcessQueue.Count < 1) return;

            // The journal data is built once per run, so changing the script or input toggle while
            // a run is going has no effect on it.
            DynRevitCommandData = GenerateDynamoRevitCommandData(ref uiApp);

            DoProcessNext();
        }

        private ICommand processNext;
        public ICommand ProcessNext
        {
            get
            {
                return processNext;
            }
            private set
            {
                if (object.Equals(processNext, value)) return;

                processNext = value;
                NotifyPropertyChanged();
            }
        }
        public void DoProcessNext()
        {
            // Only queues the step; the real work happens in DoProcessNextCallback when
            // RevitEventHandler invokes it with a UIApplication.
            RevitEventHandler?.EnqueueModelMethod("DoProcessNextCallback");
        }
        /// <summary>
        /// Opening the next file comes before closing the previous one, so the previous document is
        /// no longer the active one when SyncAndClose checks it. Each step is skipped once Aborting
        /// is set.
        /// </summary>
        public void DoProcessNextCallback(UIApplication uiApp)
        {
            if (!Aborting) OpenCurrent(uiApp);
            if (!Aborting) SyncAndClose(PreviousFile, PreviousUIDocument);
            if (!Aborting) RunDynOnCurrent();
            //If aborting after having run Dynamo
            if (Aborting)
            {
                CleanPrevious();
                ProcessFinished();
            }
        }

        private ICommand abortProcess;
        public ICommand AbortProcess
        {
            get
            {
                return abortProcess;
            }
            private set
            {
                if (object.Equals(abortProcess, value)) return;

                abortProcess = value;
                NotifyPropertyChanged();
            }
        }
        /// <summary>
        /// Only sets the flag; a Dynamo evaluation already in progress finishes, and the next
        /// callback then stops the loop.
        /// </summary>
        private void DoAbortProcess()
        {
            Aborting = true;
        }

        private ICommand createReport;
        public ICommand CreateReport
        {
            get
            {
                return createReport;
            }
            private set
            {
                if (object.Equals(createReport, value)) return;

                createReport = value;
                NotifyPropertyChanged();
            }
        }
        /// <summary>
        /// Builds a tab-separated text with a "sep=" first line so spreadsheet programs split on
        /// tabs, one header row and one row per listed file, processed or not.
        /// </summary>
        private void DoCreateReport()
        {
            StringBuilder sb = new StringBuilder();

            string separator = "\t";

            sb.AppendLine($"\"sep={separator}\"");
            sb.AppendLine(string.Join(separator, LocalisedTexts.Directory, LocalisedTexts.Name, LocalisedTexts.Type, LocalisedTexts.Processed, LocalisedTexts.FileOpenWarnings, LocalisedTexts.Errors, LocalisedTexts.Warnings, LocalisedTexts.Outputs, LocalisedTexts.Inputs));

            foreach (RevitFile file in RevitFiles)
            {
                sb.AppendLine(string.Join(separator, file.Directory, file.FileName, file.FileType.ToString(), file.Processed.ToString(), FormatTxt(file.OpenWarnings), FormatTxt(file.Error), FormatTxt(file.Warning), FormatTxt(file.Output), FormatTxt(file.Input)));
            }

            string fileName = "DynaOneReport.csv";

            // "HH" is a 24-hour clock, so reports made twelve hours apart in one day get their own
            // names.
            string timeStamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");

            // Saved to the temp folder under a name of the form yyyyMMdd-HHmmss_DynaOneReport.csv.
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"{timeStamp}_{fileName}");

            using (FileStream fs = File.Create(path))
            {
                // The UTF-8 byte order mark is written before the text so programs opening the
                // file read it as UTF-8.
                byte[] bom = Encoding.UTF8.GetPreamble();
                fs.Write(bom, 0, bom.Length);

                byte[] bytesToWrite = Encoding.UTF8.GetBytes(sb.ToString());
                fs.Write(bytesToWrite, 0, bytesToWrite.Length);
            }

            // The report is opened with its default shell program only when the lock check passes;
            // otherwise it just stays in the temp folder.
            if (!Utils.Utils.IsFileLocked(new FileInfo(path)))
            {
                ProcessStartInfo psi = new ProcessStartInfo(path);
                psi.UseShellExecute = true;

                Process.Start(psi);
            }
        }

        /// <summary>
        /// Drops quote marks and carriage returns, keeps line feeds, and wraps the rest in quotes
        /// so a multi-line value stays in one cell; for example ` x "y"\r\nz ` becomes "x y\nz" in
        /// quotes.
        /// </summary>
        private string FormatTxt(string t)
        {
            t = t.Trim();
            t = t.Replace("\"", "");
            t = t.Replace("\r", "");

            return string.Format("\"{0}\"", t);
        }

        private ICommand closeWindow;
        public ICommand CloseWindow
        {
            get
            {
                return closeWindow;
            }
            private set
            {
                if (object.Equals(closeWindow, value)) return;

                closeWindow = value;
                NotifyPropertyChanged();
            }
        }
        public void DoCloseWindow()
        {
            Finalise();
        }
        #endregion

        #region Properties
        private bool aborting = false;
        /// <summary>
        /// Private flag polled between the steps of DoProcessNextCallback; DoStartProcess resets it
        /// to false.
        /// </summary>
        private bool Aborting
        {
            get
            {
                return aborting;
            }
            set
            {
                if (aborting == value) return;
                aborting = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Static, so these run options are shared by every Model instance and keep their values
        /// between windows in one session.
        /// </summary>
        public static bool Audit { get; set; } = false;
        public static bool SaveFiles { get; set; } = false;
        public static bool SyncWithCentral { get; set; } = false;
        public static bool CloseAfterProcessing { get; set; } = true;

        public static bool OpenLocal { get; set; } = true;
        public static bool OpenCentral { get; set; } = false;
        public static bool RelinquishAll { get; set; } = false;
        public static DetachOpt SelectedDetachOption { get; set; } = DetachOpt.DoNotDetach;
        public static WorksetConfigOpt SelectedWorksetConfigOption { get; set; } = WorksetConfigOpt.OpenLastViewed;

        private string dynamoPath = "";
        public string DynamoPath
        {
            get
            {
                return dynamoPath;
            }
            set
            {
                // Ordinal comparison, so a path differing only in letter case counts as a change
                // and is validated again.
                if (string.Equals(dynamoPath, value, StringComparison.Ordinal)) return;

                var validation = ValidateDynamoPath(value);
                // Only a valid path replaces the field and the input list; an invalid one leaves
                // both as they were, but the notifications below still fire so bound controls show
                // the kept value.
                if (validation.Item1)
                {
                    dynamoPath = value;

                    DynamoInputs.Clear();

                    // A null list means the file exists but its JSON could not be read; the path
                    // is still accepted and the input list ends up empty.
                    if (validation.Item2 != null)
                    {
                        foreach (var input in validation.Item2)
                        {
                            DynamoInputs.Add(input);
                        }
                    }
                }

                NotifyPropertyChanged();
                NotifyPropertyChanged("CanStartProcess");
                NotifyPropertyChanged("DynamoHasInputs");
                NotifyPropertyChanged("DynamoUseInputs");
            }
        }
        /// <summary>
        /// Returns (false, null) for a blank or missing path. Otherwise it returns true with the
        /// items of the script's top-level "Inputs" array as NodeInputData; non-object items are
        /// skipped, and any read or parse error gives a null list.
        /// </summary>
        private Tuple<bool, IEnumerable<NodeInputData>> ValidateDynamoPath(string dynPath)
        {
            if (string.IsNullOrWhiteSpace(dynPath) || !File.Exists(dynPath)) return new Tuple<bool, IEnumerable<NodeInputData>>(false, null);

            List<NodeInputData> inputs = new List<NodeInputData>();

            try
            {
                JObject dynScript = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(dynPath));

                if (dynScript["Inputs"] is JArray jArray)
                {
                    foreach (JToken jToken in jArray)
                    {
                        if (jToken is JObject inputObject)
                        {
                            NodeInputData input = inputObject.ToObject<NodeInputData>();
                            inputs.Add(input);
                        }
                    }
                }
            }
            catch
            {
                inputs = null;
            }

            return new Tuple<bool, IEnumerable<NodeInputData>>(true, inputs);
        }

        private ObservableCollection<NodeInputData> dynamoInputs = new ObservableCollection<NodeInputData>();
        public ObservableCollection<NodeInputData> DynamoInputs
        {
            get
            {
                return dynamoInputs;
            }
            private set
            {
                if (object.Equals(dynamoInputs, value)) return;

                dynamoInputs = value;
                NotifyPropertyChanged("DynamoHasInputs");
                NotifyPropertyChanged("DynamoUseInputs");
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Computed from DynamoInputs; changes to the collection's items raise no notification
        /// here, so the DynamoPath setter raises DynamoHasInputs and DynamoUseInputs itself after
        /// refilling it.
        /// </summary>
        public bool DynamoHasInputs
        {
            get
            {
                return DynamoInputs.Count() > 0;
            }
        }

        /// <summary>
        /// When true, inputs from the script file are written into the nodes and the workspace is
        /// run explicitly; when false the script is executed as-is through the journal data.
        /// </summary>
        public bool DynamoUseInputs
        {
            get
            {
                return DynamoHasInputs && DynamoEnableInputs;
            }
        }

        private bool dynamoEnableInputs = true;
        public bool DynamoEnableInputs
        {
            get
            {
                return dynamoEnableInputs;
            }
            set
            {
                if (dynamoEnableInputs == value) return;

                dynamoEnableInputs = value;
                NotifyPropertyChanged("DynamoUseInputs");
                NotifyPropertyChanged("DynamoEnableInputs");
            }
        }

        private bool processRunning = false;
        public bool ProcessRunning
        {
            get
            {
                return processRunning;
            }
            set
            {
                if (processRunning == value) return;
                processRunning = value;
                NotifyPropertyChanged();
            }
        }
        private bool unsupportedFilesFound = false;
        public bool UnsupportedFilesFound
        {
            get
            {
                return unsupportedFilesFound;
            }
            set
            {
                if (unsupportedFilesFound == value) return;
                unsupportedFilesFound = value;
                NotifyPropertyChanged();
            }
        }


        /// <summary>
        /// DynamoPath is only ever "" or a validated, existing path, so a non-empty value means a
        /// usable script is set.
        /// </summary>
        public bool CanStartProcess
        {
            get
            {
                // CanStartProcess is raised again when a file's "Include" property changes, as
                // well as on path and list changes.
                return DynamoPath != "" && RevitFiles.Any(x => x.Include);
            }
        }

        /// <summary>
        /// These filters are static with getters only, so in this code they keep their defaults:
        /// only project files are included, backups and older-version files are not.
        /// </summary>
        private static bool includeBackupFiles = false;
        public bool IncludeBackupFiles
        {
            get { return includeBackupFiles; }
        }
        private static bool includeProjectFiles = true;
        public bool IncludeProjectFiles
        {
            get { return includeProjectFiles; }
        }
        private static bool includeFamilyFiles = false;
        public bool IncludeFamilyFiles
        {
            get { return includeFamilyFiles; }
        }
        private static bool includeTemplateFiles = false;
        public bool IncludeTemplateFiles
        {
            get { return includeTemplateFiles; }
        }
        private static bool includeLowerVersions = false;
        public bool IncludeLowerVersions
        {
            get { return includeLowerVersions; }
        }


        private ObservableCollection<RevitFile> revitFiles = new ObservableCollection<RevitFile>();
        public ObservableCollection<RevitFile> RevitFiles
        {
            get
            {
                return revitFiles;
            }
            set
            {
                if (object.Equals(revitFiles, value)) return;

                revitFiles = value;
                NotifyPropertyChanged("CanStartProcess");
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Filled by DoStartProcess and drained one file per step by OpenCurrent; an empty queue
        /// when evaluation completes ends the run.
        /// </summary>
        private Queue<RevitFile> processQueue = new Queue<RevitFile>();
        public Queue<RevitFile> ProcessQueue
        {
            get
            {
                return processQueue;
            }
            set
            {
                if (object.Equals(processQueue, value)) return;

                processQueue = value;
                NotifyPropertyChanged();
            }
        }

        private ObservableCollection<RevitFile> processedFiles = new ObservableCollection<RevitFile>();
        public ObservableCollection<RevitFile> ProcessedFiles
        {
            get
            {
                return processedFiles;
            }
            set
            {
                if (object.Equals(processedFiles, value)) return;

                processedFiles = value;
                NotifyPropertyChanged();
            }
        }
        #endregion

        #region Backend methods
        /// <summary>
        /// Bool values go in as their string form, "True" or "False". dynPathExecute is true only
        /// when inputs are not being used, so the script runs as saved in that case. The ref
        /// parameter is never reassigned.
        /// </summary>
        private DynamoRevitCommandData GenerateDynamoRevitCommandData(ref UIApplication uiApp)
        {
            bool executeAsIs = !DynamoUseInputs;

            IDictionary<string, string> journalData = new Dictionary<string, string>
            {
                { "dynShowUI", false.ToString() },
                { "dynAutomation", false.ToString() },
                { "dynPath", DynamoPath },
                { "dynPathExecute", executeAsIs.ToString() },
                { "dynModelShutDown", true.ToString() },
            };

            return new DynamoRevitCommandData
            {
                Application = uiApp,
                JournalData = journalData
            };
        }
        /// <summary>
        /// Resets every file's results and clears both the queue and ProcessedFiles, so a second
        /// run does not mix with the first.
        /// </summary>
        private void CleanPrevious()
        {
            ProcessQueue.Clear();

            foreach (RevitFile rvtFile in RevitFiles)
            {
                //Clean up data
                rvtFile.Errors.Clear();
                rvtFile.Warnings.Clear();
                rvtFile.Inputs.Clear();
                rvtFile.Outputs.Clear();

                //Reset Values
                rvtFile.Processed = false;
                rvtFile.Error = "";
                rvtFile.Warning = "";
                rvtFile.Output = "";
                rvtFile.Input = "";
                rvtFile.OpenWarnings = "";
            }
            ProcessedFiles.Clear();
        }
        /// <summary>
        /// Reapplies the filters to every listed file, so any manual change to Include is
        /// overwritten whenever files are added. A backup that is excluded skips the version check
        /// through continue; a backup that is allowed is still excluded if it is also from an older
        /// version.
        /// </summary>
        private void UpdateRevitFiles()
        {
            foreach (RevitFile rvtFile in RevitFiles)
            {
                // For example, running 2024 with a 2022 file: lowerVersion is true and, with
                // IncludeLowerVersions false, Include becomes false.
                bool lowerVersion = rvtFile.VersionAsInt < RevitVersionAsInt;

                if (rvtFile.IsBackupFile || lowerVersion)
                {
                    if (rvtFile.IsBackupFile)
                    {
                        if (IncludeBackupFiles)
                        {
                            UpdateRevitFiles(rvtFile);
                        }
                        else
                        {
                            rvtFile.Include = false;
                            continue;
                        }
                    }

                    if (lowerVersion)
                    {
                        if (IncludeLowerVersions)
                        {
                            UpdateRevitFiles(rvtFile);
                        }
                        else
                        {
                            rvtFile.Include = false;
                        }
                    }
                }
                else
                {
                    UpdateRevitFiles(rvtFile);
                }
            }
        }
        /// <summary>
        /// Include follows the type filter; a file of any other type keeps its current Include
        /// value.
        /// </summary>
        private void UpdateRevitFiles(RevitFile file)
        {
            if (file.FileType == FileType.rvt) file.Include = IncludeProjectFiles;
            else if (file.FileType == FileType.rfa) file.Include = IncludeFamilyFiles;
            else if (file.FileType == FileType.rte) file.Include = IncludeTemplateFiles;
        }

        private void ShowAddFilesDialog()
        {
            string defaultDirectory = AppInfo.Settings.GetProductSetting("FilesDirectory");
            if (string.IsNullOrWhiteSpace(defaultDirectory)) defaultDirectory = System.Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            Microsoft.Win32.OpenFileDialog op = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "All (*.rvt *.rfa *.rte)|*.rvt;*.rfa;*.rte|Projects (*.rvt)|*.rvt|Families (*.rfa)|*.rfa|Templates (*.rte)|*.rte",
                Multiselect = true,
                InitialDirectory = defaultDirectory
            };

            if (op.ShowDialog() == true)
            {
                AddFiles(op.FileNames);
                // Stores the folder of the first selected file as the next starting folder.
                AppInfo.Settings.SetProductSetting("FilesDirectory", System.IO.Path.GetDirectoryName(op.FileName));
            }
        }
        private void AddFile(RevitFile rf)
        {
            // Subscribing before Include is set means setting Include to true here raises
            // CanStartProcess through RevitFile_PropertyChanged as well as directly.
            rf.PropertyChanged += RevitFile_PropertyChanged;

            RevitFiles.Add(rf);
            rf.Include = true;
            NotifyPropertyChanged("CanStartProcess");
        }
        private void RevitFile_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Include")
            {
                NotifyPropertyChanged("CanStartProcess");
            }
        }

        /// <summary>
        /// Keeps .rvt, .rfa and .rte paths in any letter case and drops paths already listed; the
        /// duplicate test is an exact string match, so the same file spelled differently is added
        /// twice.
        /// </summary>
        private void AddFiles(string[] addedFiles)
        {
            IList<string> fileList = new List<string>();

            foreach (string fn in addedFiles)
            {
                string ext = System.IO.Path.GetExtension(fn).ToLower();
                if (ext == ".rvt" || ext == ".rfa" || ext == ".rte")
                {
                    IEnumerable<RevitFile> duplicate = RevitFiles.Where(x => x.Path == fn);
                    if (duplicate.Count() == 0) fileList.Add(fn);
                }
            }
            foreach (string path in fileList)
            {
                try
                {
                    // Its result is not used; it only probes the file, and a file it rejects with
                    // Revit's InvalidOperationException is reported as unsupported. Other
                    // exception types are not caught here.
                    BasicFileInfo.Extract(path);
                    RevitFile file = new RevitFile(path);

                    //Only add files whose version is not zero and not higher than the running version.
                    if (file.VersionAsInt != 0 && RevitVersionAsInt != 0 && file.VersionAsInt <= RevitVersionAsInt) AddFile(file);
                    else
                    {
                        UnsupportedFilesFound = true;
                    }
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                    UnsupportedFilesFound = true;
                }
            }

            UpdateRevitFiles();
        }

        /// <summary>
        /// Precondition: ProcessQueue is not empty, since Dequeue would throw. The opened document
        /// becomes CurrentUIDocument, and the earlier one moves to PreviousUIDocument for
        /// SyncAndClose.
        /// </summary>
        private void OpenCurrent(UIApplication uiApp)
        {
            RevitFile rf = ProcessQueue.Dequeue();

            FilePath fp = new FilePath(rf.Path);

            OpenOptions openOpt = new OpenOptions();
            openOpt.Audit = Audit;
            openOpt.DetachFromCentralOption = GetDetachOption();

            WorksetConfiguration wkstConf = new WorksetConfiguration(GetWorksetConfig());
            openOpt.SetOpenWorksetsConfiguration(wkstConf);

            // A central file opened with OpenLocal set is first copied to a new local file, and
            // that local copy is what gets opened.
            if (rf.IsCentral && OpenLocal)
            {
                ModelPath mp = ModelPathUtils.ConvertUserVisiblePathToModelPath(rf.Path);

                Autodesk.Revit.ApplicationServices.Application app = uiApp.Application;

                string folderPath = Utils.Utils.GetLocalFilesDirectory(app.VersionNumber);

                // The local name is file name, user name and type, for example "Model_user.rvt";
                // if that exists, a random hex part is added, for example 3054 gives
                // "Model_user.BEE.rvt", and the loop retries until the name is free.
                string localFileName = $"{rf.FileName}_{app.Username}.{rf.FileType}";
                string localPath = System.IO.Path.Combine(folderPath, localFileName);

                while (File.Exists(localPath))
                {
                    // Get random number
                    Random rnd = new Random();
                    int i = rnd.Next();

                    // Convert the number into a hexadecimal number.
                    string increment = i.ToString("X");

                    localFileName = $"{rf.FileName}_{app.Username}.{increment}.{rf.FileType}";
                    localPath = System.IO.Path.Combine(folderPath, localFileName);
                }

                ModelPath localMP = ModelPathUtils.ConvertUserVisiblePathToModelPath(localPath);

                WorksharingUtils.CreateNewLocal(mp, localMP);

                fp = new FilePath(localPath);
            }

            // Cleared before the open so OpenWarnings holds only messages raised while this file
            // opens.
            ShownDialogs.Clear();
            // The failure handler is attached only for this open; the finally block removes it
            // even when the open throws.
            uiApp.Application.FailuresProcessing += Application_OpenFailuresProcessing;
            UIDocument uiDoc;
            try
            {
                uiDoc = uiApp.OpenAndActivateDocument(fp, openOpt, false, new OpenFromCloudCallback());
            }
            finally
            {
                uiApp.Application.FailuresProcessing -= Application_OpenFailuresProcessing;
            }

            rf.OpenWarnings = string.Join("\n", ShownDialogs);

            PreviousFile = CurrentFile;
            CurrentFile = rf;

            PreviousUIDocument = CurrentUIDocument;
            CurrentUIDocument = uiDoc;
        }
        private DetachFromCentralOption GetDetachOption()
        {
            switch (SelectedDetachOption)
            {
                case DetachOpt.DetachAndPreserveWorksets:
                    return DetachFromCentralOption.DetachAndPreserveWorksets;
                case DetachOpt.DetachAndDiscardWorksets:
                    return DetachFromCentralOption.DetachAndDiscardWorksets;
                default: //DetachOpt.DoNotDetach:
                    return DetachFromCentralOption.DoNotDetach;
            }
        }
        private WorksetConfigurationOption GetWorksetConfig()
        {
            switch (SelectedWorksetConfigOption)
            {
                case WorksetConfigOpt.OpenAll:
                    return WorksetConfigurationOption.OpenAllWorksets;
                case WorksetConfigOpt.CloseAll:
                    return WorksetConfigurationOption.CloseAllWorksets;
                default:
                    return WorksetConfigurationOption.OpenLastViewed;
            }
        }
        /// <summary>
        /// Does nothing when either argument is null, as on the first step, when there is no
        /// previous document yet.
        /// </summary>
        private void SyncAndClose(RevitFile rf, UIDocument uiDoc)
        {
            if (rf == null || uiDoc == null) return;

            // Only workshared files are synchronised, and only when SyncWithCentral is on;
            // RelinquishAll picks whether all borrowed elements are given back.
            if (rf.IsWorkshared && SyncWithCentral)
            {
                SynchronizeWithCentralOptions swcOptions = new SynchronizeWithCentralOptions();
                swcOptions.SetRelinquishOptions(new RelinquishOptions(RelinquishAll));

                TransactWithCentralOptions tOptions = new TransactWithCentralOptions();

                uiDoc.Document.SynchronizeWithCentral(tOptions, swcOptions);
            }

            // saveFiles is true only while a requested save has not succeeded. When SaveFiles is
            // on but the document is read-only or Save throws, it stays true and the document is
            // left open.
            bool saveFiles = SaveFiles;

            if (SaveFiles)
            {
                if (!uiDoc.Document.IsReadOnly && !uiDoc.Document.IsReadOnlyFile)
                {
                    try
                    {
                        uiDoc.Document.Save();
                        saveFiles = false;
                    }
                    catch { } //Something went wrong...don't close
                }
            }

            // Files flagged WasOpened, the current file and the active document are never closed
            // here. Close(false) closes without saving again. From ProcessFinished rf is
            // CurrentFile, so the last document is synced and saved but stays open.
            if (CloseAfterProcessing && !saveFiles && !rf.WasOpened && rf != CurrentFile && uiApp.ActiveUIDocument != uiDoc)
            {
                uiDoc.Document.Close(false);
            }
        }

        /// <summary>
        /// Runs the stored command data through a new DynamoRevit, then works on the static Dynamo
        /// model's current workspace if it is a HomeWorkspaceModel.
        /// </summary>
        private void RunDynOnCurrent()
        {
            DynamoRevit dynRevit = new DynamoRevit();

            Result res = dynRevit.ExecuteCommand(DynRevitCommandData);

            if (DynamoRevit.RevitDynamoModel.CurrentWorkspace is HomeWorkspaceModel homeWorkspace)
            {
                //Set Inputs before running
                if (DynamoUseInputs)
                {
                    foreach (NodeModel node in homeWorkspace.Nodes.Where(n => n.IsSetAsInput))
                    {
                        // Inputs are matched to nodes by GUID; input nodes with no matching entry
                        // keep the value saved in the script.
                        NodeInputData matchedInput = DynamoInputs.FirstOrDefault(n => n.Id == node.GUID);

                        if (matchedInput != null)
                        {
                            node.UpdateValue(new UpdateValueParams("Value", matchedInput.Value, null));
                        }
                    }
                }

                // Attached before Run so the completion of this evaluation reaches the handler.
                // Without inputs there is no explicit Run; the handler relies on the evaluation
                // started through the command data.
                homeWorkspace.EvaluationCompleted += ModelToRun_EvaluationCompleted;

                if (DynamoUseInputs)
                {
                    homeWorkspace.Run();
                }
            }
        }
        /// <summary>
        /// Only a successful evaluation marks the file processed, but results are collected either
        /// way. The handler detaches itself so a later evaluation of the same workspace does not
        /// trigger it again, then queues the next step or ends the run.
        /// </summary>
        private void ModelToRun_EvaluationCompleted(object sender, EvaluationCompletedEventArgs e)
        {
            try
            {
                HomeWorkspaceModel modelToRun = (HomeWorkspaceModel)sender;

                if (e.EvaluationSucceeded)
                {
                    CurrentFile.Processed = true;
                    ProcessedFiles.Add(CurrentFile);
                }

                GetResults(modelToRun);

                modelToRun.EvaluationCompleted -= ModelToRun_EvaluationCompleted;

                if (ProcessQueue.Count > 0) DoProcessNext();
                else ProcessFinished();
            }
            catch (Exception ex)
            {
                // Any error reports the exception and calls Finalise, which stops the loop without
                // ProcessFinished.
                ReporterDialog.ReportException(ex, null);

                Finalise();
            }
        }
        /// <summary>
        /// Joins the messages of all the node's info entries, one per line.
        /// </summary>
        private string GetNodeToolTipText(NodeModel node) => string.Join("\n", node.NodeInfos.Select(i => i.Message));
        private void GetResults(HomeWorkspaceModel modelToRun)
        {
            foreach (NodeModel node in modelToRun.Nodes)
            {
                // The GUID makes the key unique even when several nodes share a display name.
                string name = $"{node.Name} with GUID {node.GUID}";

                if (node.State == ElementState.Warning) CurrentFile.Warnings.Add(name, GetNodeToolTipText(node));
                if (node.IsInErrorState) CurrentFile.Errors.Add(name, GetNodeToolTipText(node));
                if (node.IsSetAsInput)
                {
                    // Reads the string data of output index 0 from the engine, so only the first
                    // output of an input or output node is recorded.
                    string value = node.GetValue(0, modelToRun.EngineController).StringData;
                    CurrentFile.Inputs.Add(name, value);
                }
                if (node.IsSetAsOutput)
                {
                    string value = node.GetValue(0, modelToRun.EngineController).StringData;
                    CurrentFile.Outputs.Add(name, value);
                }
            }

            // The joined strings are set only when something was found, so empty categories keep
            // the "" that CleanPrevious gave them.
            if (CurrentFile.Warnings.Count > 0) CurrentFile.Warning = string.Join("\n", CurrentFile.Warnings);
            if (CurrentFile.Errors.Count > 0) CurrentFile.Error = string.Join("\n", CurrentFile.Errors);
            if (CurrentFile.Inputs.Count > 0) CurrentFile.Input = string.Join("\n", CurrentFile.Inputs);
            if (CurrentFile.Outputs.Count > 0) CurrentFile.Output = string.Join("\n", CurrentFile.Outputs);
        }

        /// <summary>
        /// Ends a run, whether the queue ran out or it was aborted: the last opened document gets
        /// the same sync and save handling as the others, then ProcessRunning is cleared.
        /// </summary>
        private void ProcessFinished()
        {
            SyncAndClose(CurrentFile, CurrentUIDocument);

            ProcessRunning = false;

            // Adding and then removing the handler leaves FailuresProcessing as it was; OpenCurrent
            // detaches it even when an open throws.
            uiApp.Application.FailuresProcessing += Application_OpenFailuresProcessing;

            uiApp.Application.FailuresProcessing -= Application_OpenFailuresProcessing;
        }
        #endregion

    }
}
