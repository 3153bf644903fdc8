/*
 * Stand-in for the Dynamo host (DynamoRevit / DynamoCore): runs a Dynamo graph (.dyn) inside the
 * stand-in Revit host. The .dyn subset it reads is described at the top of Graph.cs.
 *
 * DynamoRevit.ExecuteCommand reads JournalData["dynPath"] and loads that .dyn into a new
 * HomeWorkspaceModel, which becomes DynamoRevit.RevitDynamoModel.CurrentWorkspace (null when the
 * file cannot be read; ExecuteCommand then returns Result.Failed). With
 * JournalData["dynPathExecute"] == "True" the loaded graph is evaluated as loaded, but, as in
 * Revit, only after ExecuteCommand has returned: the evaluation is queued as an external event and
 * runs when the host pumps (UIApplication.RunPendingExternalEvents). Other journal keys are ignored.
 * HomeWorkspaceModel.Run() evaluates at once (synchronously) and raises EvaluationCompleted
 * before it returns.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using Dynamo.Graph.Workspaces;

namespace Dynamo.Applications
{
    public class DynamoRevitCommandData
    {
        public UIApplication Application { get; set; }
        public IDictionary<string, string> JournalData { get; set; }
    }

    public class DynamoRevit
    {
        /// <summary>The Dynamo model of the session; null until the first ExecuteCommand.</summary>
        public static Dynamo.Models.DynamoModel RevitDynamoModel { get; private set; }

        public Result ExecuteCommand(DynamoRevitCommandData commandData)
        {
            if (RevitDynamoModel == null) RevitDynamoModel = new Dynamo.Models.DynamoModel();
            RevitDynamoModel.CurrentWorkspace = null;

            commandData.JournalData.TryGetValue("dynPath", out string dynPath);
            HomeWorkspaceModel workspace;
            try
            {
                workspace = HomeWorkspaceModel.Load(dynPath);
            }
            catch (Exception)
            {
                return Result.Failed;
            }
            RevitDynamoModel.CurrentWorkspace = workspace;

            if (commandData.JournalData.TryGetValue("dynPathExecute", out string execute)
                && bool.TryParse(execute, out bool run) && run)
            {
                ExternalEvent.Create(new EvaluateWhenIdle(workspace)).Raise();
            }
            return Result.Succeeded;
        }

        /// <summary>Evaluates a loaded graph when the host is idle.</summary>
        private class EvaluateWhenIdle : IExternalEventHandler
        {
            private readonly HomeWorkspaceModel workspace;
            public EvaluateWhenIdle(HomeWorkspaceModel workspace) { this.workspace = workspace; }
            public void Execute(UIApplication app) { workspace.Run(); }
            public string GetName() => "Dynamo graph evaluation";
        }
    }
}

namespace Dynamo.Models
{
    public class DynamoModel
    {
        internal DynamoModel() { }
        public WorkspaceModel CurrentWorkspace { get; internal set; }
    }

    public class EvaluationCompletedEventArgs : EventArgs
    {
        public EvaluationCompletedEventArgs(bool evaluationSucceeded) { EvaluationSucceeded = evaluationSucceeded; }
        public bool EvaluationSucceeded { get; }
    }
}
