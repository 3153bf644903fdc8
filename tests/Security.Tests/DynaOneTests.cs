using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brimeto.Ribbon.DynaOne;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// DynaOne's jobs behind the licence check: the model is made and initialised as the Command
    /// does, with the Revit and Dynamo stand-ins doing the host's part.
    /// </summary>
    public class DynaOneTests
    {
        /// <summary>
        /// The same id is given to the script's input and to its input node, and it parses as a
        /// Guid.
        /// </summary>
        private const string HeightId = "11111111111111111111111111111111";
        private readonly string dir = Temp.NewDirectory();
        private readonly ExternalCommandData revit = Revit.CommandData();
        /// <summary>
        /// xUnit makes a new class instance for each test, so the folder, command data and model
        /// are never shared between tests.
        /// </summary>
        private readonly Model model = new Model { AppInfo = new Command().GetAppInfo() };

        /// <summary>
        /// The run options are static on Model and tests change them, so each test resets them here
        /// before the model is initialised.
        /// </summary>
        public DynaOneTests()
        {
            Model.Audit = false;
            Model.SaveFiles = false;
            Model.SyncWithCentral = false;
            Model.CloseAfterProcessing = true;
            Model.OpenLocal = true;
            Model.RelinquishAll = false;
            Model.SelectedDetachOption = DetachOpt.DoNotDetach;
            Model.SelectedWorksetConfigOption = WorksetConfigOpt.OpenLastViewed;
            string message = "";
            model.Initialise(revit, ref message, new ElementSet());
        }

        /// <summary>A script whose input "Height" flows to the output "Result"; a node with an error when asked.</summary>
        private string Script(string error = null)
        {
            string path = Path.Combine(dir, "script.dyn");
            // Braces are doubled because the string is interpolated; with no error no third node
            // is added, otherwise a node named Broken carries the error text.
            string broken = error == null ? "" : $", {{ \"Id\": \"33333333333333333333333333333333\", \"Name\": \"Broken\", \"Error\": \"{error}\" }}";
            // Height feeds Result through the connector from port p1 to p2, so the output shows
            // the value Height ends with.
            System.IO.File.WriteAllText(path, $@"{{
  ""Inputs"": [ {{ ""Id"": ""{HeightId}"", ""Name"": ""Height"", ""Value"": ""3"" }} ],
  ""Nodes"": [
    {{ ""Id"": ""{HeightId}"", ""Name"": ""Height"", ""IsSetAsInput"": true, ""InputValue"": ""3"", ""Outputs"": [ {{ ""Id"": ""p1"" }} ] }},
    {{ ""Id"": ""22222222222222222222222222222222"", ""Name"": ""Result"", ""IsSetAsOutput"": true, ""Inputs"": [ {{ ""Id"": ""p2"" }} ] }}{broken}
  ],
  ""Connectors"": [ {{ ""Start"": ""p1"", ""End"": ""p2"" }} ]
}}");
            return path;
        }

        private void Drop(params string[] paths) => model.AddFilesDropCommand.Execute(new DataObject(DataFormats.FileDrop, paths));

        /// <summary>
        /// Single throws when no file or more than one file has this name, so a duplicate listing
        /// fails here.
        /// </summary>
        private RevitFile File(string name) => model.RevitFiles.Single(f => f.FileName == name);

        /// <summary>
        /// StartProcess does not do the files' work by itself in these tests: the work, and any
        /// failure from it, comes out of Revit.Idle.
        /// </summary>
        private void Start()
        {
            model.StartProcess.Execute(null);
            Revit.Idle(revit);
        }

        /// <summary>
        /// Keeps the recorded actions that end in ": " plus this path and cuts that suffix off, so
        /// "Save: " followed by the path gives "Save".
        /// </summary>
        private string[] Actions(string path) => revit.Application.Application.RecordedActions
            .Where(a => a.EndsWith(": " + path)).Select(a => a.Substring(0, a.Length - path.Length - 2)).ToArray();

        [Fact]
        public void ChosenScriptGivesItsInputs()
        {
            model.Browse.Execute(null);  // the stand-in's file dialog is cancelled: nothing changes
            Assert.Equal("", model.DynamoPath);

            model.DynamoPath = Script();

            NodeInput input = Assert.Single(model.DynamoInputs.Select(i => new NodeInput(i.Id, i.Name, i.Value)));
            Assert.Equal(new NodeInput(new Guid(HeightId), "Height", "3"), input);
            Assert.True(model.DynamoUseInputs);
            // A path to no file is refused and the earlier script stays chosen.
            model.DynamoPath = Path.Combine(dir, "missing.dyn");
            Assert.Equal(Path.Combine(dir, "script.dyn"), model.DynamoPath);
        }

        /// <summary>
        /// A struct, so the default Equals compares all three fields and Assert.Equal can compare
        /// inputs by value.
        /// </summary>
        private struct NodeInput
        {
            public NodeInput(Guid id, string name, string value) { Id = id; Name = name; Value = value; }
            public Guid Id; public string Name; public string Value;
        }

        [Fact]
        public void DroppedFilesAreListedAndOnlyProjectsOfThisVersionIncluded()
        {
            model.AddFilesButtonCommand.Execute(null);  // cancelled dialog
            Assert.Empty(model.RevitFiles);
            string folder = Directory.CreateDirectory(Path.Combine(dir, "drop")).FullName;
            Temp.RevitFile(folder, "Tower.rvt");
            Temp.RevitFile(folder, "Tower.0001.rvt");
            Temp.RevitFile(folder, "Old.rvt", "2023");
            Temp.RevitFile(folder, "Door.rfa");
            System.IO.File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a model");
            string later = Temp.RevitFile(dir, "Later.rvt", "2025");
            string broken = Path.Combine(dir, "Broken.rvt");
            System.IO.File.WriteAllText(broken, "not a model");

            // The folder is expanded to its model and family files, without notes.txt; the 2025
            // model and the broken .rvt are not listed at all. The second drop of the folder adds
            // no duplicates, and an argument that is not a DataObject changes nothing.
            Drop(folder, later, broken);
            Drop(folder);
            model.AddFilesDropCommand.Execute("not a drop");

            Assert.Equal(new[] { "Door", "Old", "Tower", "Tower.0001" }, model.RevitFiles.Select(f => f.FileName).OrderBy(n => n));
            // Of the four listed files only Tower is included: the family, the 2023 model and the
            // numbered copy are listed but left out.
            Assert.Equal(new[] { "Tower" }, model.RevitFiles.Where(f => f.Include).Select(f => f.FileName));
            Assert.True(model.UnsupportedFilesFound);
        }

        [Fact]
        public void NothingToStartWithoutScriptOrFiles()
        {
            // A run needs both a script and at least one included file: neither, then files only,
            // then both.
            Assert.False(model.CanStartProcess);
            Drop(Temp.RevitFile(dir, "A.rvt"));
            Assert.False(model.CanStartProcess);
            model.DynamoPath = Script();
            Assert.True(model.CanStartProcess);
            var changed = new System.Collections.Generic.List<string>();
            model.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            File("A").Include = false;
            Assert.False(model.CanStartProcess);
            Assert.Equal(new[] { "CanStartProcess" }, changed);  // the view's Start button follows
        }

        [Fact]
        public void RunOpensRunsSavesSyncsAndClosesEachFileWithTheOptions()
        {
            string locals = Directory.CreateDirectory(Path.Combine(dir, "locals")).FullName;
            // Revit.ini gives ProjectPath, and the local copy of the central model is made in a
            // DynaOne folder under it, as asserted below.
            string ini = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "Revit", "Autodesk Revit 2024");
            Directory.CreateDirectory(ini);
            System.IO.File.WriteAllText(Path.Combine(ini, "Revit.ini"), "[Directories]\nProjectPath=" + locals + "\n");
            // A opens with one warning; Central is workshared and central, so the run works on a
            // local copy of it.
            string a = Temp.RevitFile(dir, "A.rvt", extra: ", \"OpenWarnings\": [ \"Room is not enclosed\" ]");
            string central = Temp.RevitFile(dir, "Central.rvt", extra: ", \"IsWorkshared\": true, \"IsCentral\": true");
            string c = Temp.RevitFile(dir, "C.rvt");
            Drop(a, central, c);
            model.DynamoPath = Script();
            model.DynamoInputs[0].Value = "7";
            Model.Audit = true;
            Model.SaveFiles = true;
            Model.SyncWithCentral = true;
            Model.RelinquishAll = true;
            Model.SelectedWorksetConfigOption = WorksetConfigOpt.CloseAll;

            Start();

            Assert.False(model.ProcessRunning);
            Assert.All(model.RevitFiles, f => Assert.True(f.Processed));
            Assert.All(model.RevitFiles, f => Assert.Contains("Result", f.Output));
            Assert.All(model.RevitFiles, f => Assert.Contains(", 7]", f.Output));
            Assert.EndsWith(") Room is not enclosed", File("A").OpenWarnings);
            Assert.Equal("", File("C").OpenWarnings);
            Assert.Equal(new[] { "Open (Audit=True, DetachFromCentralOption=DoNotDetach, Worksets=CloseAllWorksets)", "Save", "Close (SaveModified=False)" }, Actions(a));
            // The central file itself gets no action: its open, sync, save and close are recorded
            // against the local copy named for the Revit user.
            Assert.Empty(Actions(central));
            string local = Path.Combine(locals, "DynaOne", "Central_" + revit.Application.Application.Username + ".rvt");
            Assert.Equal(new[] { "Open (Audit=True, DetachFromCentralOption=DoNotDetach, Worksets=CloseAllWorksets)", "SynchronizeWithCentral (RelinquishAll=True)", "Save", "Close (SaveModified=False)" }, Actions(local));
            // The last file stays open as Revit's active document, saved.
            Assert.Equal(new[] { "Open (Audit=True, DetachFromCentralOption=DoNotDetach, Worksets=CloseAllWorksets)", "Save" }, Actions(c));
        }

        [Fact]
        public void ScriptErrorIsRecordedAndTheRunGoesOn()
        {
            Drop(Temp.RevitFile(dir, "A.rvt"), Temp.RevitFile(dir, "B.rvt"));
            model.DynamoPath = Script("Division by zero");
            // With inputs off the script keeps its own value 3, which the output shows.
            model.DynamoEnableInputs = false;

            Start();

            // The error leaves each file unprocessed with the message in Error, yet both files are
            // run: a script error does not end the run.
            Assert.All(model.RevitFiles, f => Assert.False(f.Processed));
            Assert.All(model.RevitFiles, f => Assert.Contains("Division by zero", f.Error));
            Assert.All(model.RevitFiles, f => Assert.Contains(", 3]", f.Output));
            Assert.False(model.ProcessRunning);
        }

        [Fact]
        public void FileThatFailsToOpenEndsTheRun()
        {
            string gone = Temp.RevitFile(dir, "Gone.rvt");
            Drop(gone, Temp.RevitFile(dir, "B.rvt"));
            model.DynamoPath = Script();
            System.IO.File.Delete(gone);

            model.StartProcess.Execute(null);
            // The failed open is not caught by the run; it escapes Idle wrapped in a
            // TargetInvocationException.
            var error = Assert.Throws<TargetInvocationException>(() => Revit.Idle(revit));

            Assert.IsType<Autodesk.Revit.Exceptions.FileNotFoundException>(error.InnerException);
            Assert.All(model.RevitFiles, f => Assert.False(f.Processed));
            // Unlike a script error, the failed open ends the run with B still waiting in the
            // queue.
            Assert.Equal(new[] { "B" }, model.ProcessQueue.Select(f => f.FileName));
            // The open-warnings handler is not left attached: warnings Revit raises later reach others.
            int seen = 0;
            revit.Application.Application.FailuresProcessing += (s, e) => seen += e.GetFailuresAccessor().GetFailureMessages().Count;
            revit.Application.OpenAndActivateDocument(new FilePath(Temp.RevitFile(dir, "Later.rvt", extra: ", \"OpenWarnings\": [ \"Wall overlap\" ]")), new OpenOptions(), false, null);
            Assert.Equal(1, seen);
        }

        [Fact]
        public void OpenDocumentsAreListedAndFilesCanStillBeAdded()
        {
            // Separate command data with two documents already open, so this model starts from
            // those documents.
            ExternalCommandData withDocs = Revit.CommandData();
            string moved = Temp.RevitFile(dir, "Moved.rvt"), open = Temp.RevitFile(dir, "Open.rvt");
            foreach (string path in new[] { moved, open })
                withDocs.Application.OpenAndActivateDocument(new FilePath(path), new OpenOptions(), false, null);
            System.IO.File.Delete(moved);  // still open in Revit, its file gone from disk
            var listing = new Model { AppInfo = new Command().GetAppInfo() };
            string message = "";
            listing.Initialise(withDocs, ref message, new ElementSet());

            listing.AddFilesDropCommand.Execute(new DataObject(DataFormats.FileDrop, new[] { Temp.RevitFile(dir, "Added.rvt") }));

            // Open documents come first in opening order, then dropped files; the document whose
            // file was deleted is listed with a null name and, as asserted below, is not included.
            Assert.Equal(new[] { "Open", null, "Added" }, listing.RevitFiles.Select(f => f.FileName));
            Assert.All(listing.RevitFiles, f => Assert.False(f.IsBackupFile));
            Assert.Equal(new[] { "Open", "Added" }, listing.RevitFiles.Where(f => f.Include).Select(f => f.FileName));
        }

        [Fact]
        public void AbortStopsAfterTheCurrentFileAndANewStartRunsAgain()
        {
            string a = Temp.RevitFile(dir, "A.rvt"), b = Temp.RevitFile(dir, "B.rvt");
            Drop(a, b);
            model.DynamoPath = Script();
            bool userAborts = true;
            File("A").PropertyChanged += (s, e) =>
            {
                // Aborts as soon as A is marked processed, before B is reached; the flag makes
                // this happen once, so the second Start is not stopped.
                if (!userAborts || e.PropertyName != "Processed" || !File("A").Processed) return;
                userAborts = false;
                model.AbortProcess.Execute(null);
            };

            Start();

            Assert.NotEmpty(Actions(a));
            Assert.Empty(Actions(b));
            // The abort empties the queue, so B is dropped rather than left for later.
            Assert.Empty(model.ProcessQueue);
            Assert.False(model.ProcessRunning);

            Start();
            Assert.All(model.RevitFiles, f => Assert.True(f.Processed));
        }

        [Fact]
        public void ReportListsEachFileWithItsResults()
        {
            Drop(Temp.RevitFile(dir, "A.rvt"));
            model.DynamoPath = Script();
            Start();
            // One second early, so a report written just after passes the LastWriteTime filter
            // even where file times are rounded.
            DateTime before = DateTime.Now.AddSeconds(-1);

            // The report is then handed to the shell to open; Mono has no file association for it.
            Exception open = Record.Exception(() => model.CreateReport.Execute(null));
            Assert.True(open == null || open is System.ComponentModel.Win32Exception);

            string report = new DirectoryInfo(Path.GetTempPath()).GetFiles("*_DynaOneReport.csv")
                .Where(f => f.LastWriteTime >= before).OrderBy(f => f.LastWriteTime).Last().FullName;
            string[] lines = System.IO.File.ReadAllLines(report);
            // A first line of sep= and a tab tells spreadsheet programs that the columns are
            // tab-separated.
            Assert.Equal("\"sep=\t\"", lines[0]);
            // The third line starts with A's folder, name, extension and True for processed, and
            // names the Height input with its GUID.
            Assert.StartsWith(string.Join("\t", dir, "A", "rvt", "True"), lines[2]);
            Assert.Contains("Height with GUID", lines[2]);
        }

        [Fact]
        public void CloseWindowClosesTheViewOnce()
        {
            var window = new MainWindow { Model = model, DataContext = model };
            model.View = window;
            int closed = 0;
            window.Closed += (s, e) => closed++;

            // Run twice; a count of one means the second run raised no second Closed event.
            model.CloseWindow.Execute(null);
            model.CloseWindow.Execute(null);

            Assert.True(window.IsClosed);
            Assert.Equal(1, closed);
        }
    }
}
