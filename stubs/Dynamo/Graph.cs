/*
 * Stand-in for the Dynamo host (DynamoCore): the graph model and its evaluation.
 *
 * The .dyn subset read (a JSON object; other fields are ignored):
 *   { "Uuid": "...",
 *     "Inputs":  [ { "Id": "<node guid>", "Name": "Height", "Value": "3", "Description": "" } ],
 *     "Nodes": [ { "Id": "<node guid>", "Name": "Height", "IsSetAsInput": true, "IsSetAsOutput": false,
 *                  "InputValue": 3, "Inputs": [ { "Id": "<port id>" } ], "Outputs": [ { "Id": "<port id>" } ],
 *                  "Error": "message", "Warning": "message" } ],
 *     "Connectors": [ { "Start": "<output port id>", "End": "<input port id>" } ],
 *     "View": { "NodeViews": [ { "Id": "<node guid>", "Name": "...", "IsSetAsInput": true, "IsSetAsOutput": false } ] } }
 * Node ids are Guids (Dynamo writes them without dashes). Name, IsSetAsInput and IsSetAsOutput are
 * taken from the node, else from its entry in View.NodeViews (where Dynamo writes them). The
 * "Inputs" array at the top is read by the add-in (as NodeInputData), not by the host.
 *
 * Evaluation (every node, each time): a node with an "InputValue" has that value (a JSON string as
 * is, any other JSON value as its JSON text), changed by UpdateValue("Value", ...). Any other node
 * takes the value of the node whose output port is connected to its first connected input port, or
 * null when none is. A node cannot evaluate, and is in error state (ElementState.Error, its message
 * in NodeInfos, value null), when its JSON has an "Error" message, when a connector into it starts
 * at a port that no node in the graph has, or when it is reached again while it is
 * being evaluated (a cycle). A node with a "Warning"
 * message and no error is in ElementState.Warning with that message in NodeInfos. Every other node
 * is Active. EvaluationSucceeded is false when any node is in error state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Dynamo.Engine;
using Dynamo.Graph.Nodes;
using Dynamo.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ProtoCore.Mirror;

namespace Dynamo.Graph
{
    public class UpdateValueParams
    {
        /// <summary>The third argument stands for Dynamo's element resolver, which the stand-in does not use.</summary>
        public UpdateValueParams(string propertyName, string propertyValue, object elementResolver = null)
        {
            PropertyName = propertyName;
            PropertyValue = propertyValue;
        }
        public string PropertyName { get; }
        public string PropertyValue { get; }
    }
}

namespace Dynamo.Engine
{
    /// <summary>The stand-in keeps values on the nodes; the engine holds nothing.</summary>
    public class EngineController
    {
        internal EngineController() { }
    }
}

namespace ProtoCore.Mirror
{
    public class MirrorData
    {
        internal MirrorData(string stringData) { StringData = stringData; }
        public string StringData { get; }
    }
}

namespace Dynamo.Graph.Nodes
{
    public enum ElementState
    {
        Dead,
        Active,
        Warning,
        PersistentWarning,
        Error,
        AstBuildBroken,
        Info
    }

    public class Info
    {
        public Info(string message, ElementState state)
        {
            Message = message;
            State = state;
        }
        public string Message { get; }
        public ElementState State { get; }
    }

    public class NodeModel
    {
        internal NodeModel() { }

        public string Name { get; internal set; }
        public Guid GUID { get; internal set; }
        public ElementState State { get; internal set; } = ElementState.Active;
        public bool IsInErrorState => State == ElementState.Error;
        public bool IsSetAsInput { get; internal set; }
        public bool IsSetAsOutput { get; internal set; }
        public ObservableCollection<Info> NodeInfos { get; } = new ObservableCollection<Info>();

        internal bool HasInputValue;
        internal string InputValue;
        internal string ErrorMessage;
        internal string WarningMessage;
        internal List<string> InPorts = new List<string>();
        internal List<string> OutPorts = new List<string>();
        internal string Value;

        /// <summary>Sets the value of a node that has an "InputValue"; other nodes and properties are refused.</summary>
        public bool UpdateValue(UpdateValueParams updateValueParams)
        {
            if (updateValueParams.PropertyName != "Value" || !HasInputValue) return false;
            InputValue = updateValueParams.PropertyValue;
            return true;
        }

        /// <summary>The node's value from the last evaluation ("null" when it has none); every output port carries it.</summary>
        public MirrorData GetValue(int outPortIndex, EngineController engine) => new MirrorData(Value ?? "null");
    }
}

namespace Dynamo.Graph.Nodes.ZeroTouch
{
    /// <summary>Present because the add-in imports this namespace; the stand-in evaluates every node alike.</summary>
    public class DSFunction : NodeModel
    {
        internal DSFunction() { }
    }
}

namespace Dynamo.Graph.Nodes.CustomNodes
{
    /// <summary>Present because the add-in imports this namespace; the stand-in evaluates every node alike.</summary>
    public class Function : NodeModel
    {
        internal Function() { }
    }
}

namespace Dynamo.Graph.Workspaces
{
    /// <summary>One entry of the "Inputs" array of a .dyn file.</summary>
    public class NodeInputData
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public string Description { get; set; }
    }

    public abstract class WorkspaceModel
    {
        internal readonly List<NodeModel> NodeList = new List<NodeModel>();
        public IEnumerable<NodeModel> Nodes => NodeList;
    }

    public class HomeWorkspaceModel : WorkspaceModel
    {
        private readonly List<(string Start, string End)> connectors = new List<(string, string)>();

        private HomeWorkspaceModel() { }

        public EngineController EngineController { get; } = new EngineController();

        public event EventHandler<EvaluationCompletedEventArgs> EvaluationCompleted;

        /// <summary>Loads the .dyn subset described at the top of this file.</summary>
        internal static HomeWorkspaceModel Load(string path)
        {
            JObject dyn = JObject.Parse(File.ReadAllText(path));
            Dictionary<Guid, JObject> views = (dyn["View"]?["NodeViews"] as JArray ?? new JArray())
                .OfType<JObject>().ToDictionary(v => Guid.Parse((string)v["Id"]));

            HomeWorkspaceModel workspace = new HomeWorkspaceModel();
            foreach (JObject jn in (dyn["Nodes"] as JArray ?? new JArray()).OfType<JObject>())
            {
                Guid guid = Guid.Parse((string)jn["Id"]);
                views.TryGetValue(guid, out JObject view);
                JToken inputValue = jn["InputValue"];
                workspace.NodeList.Add(new NodeModel
                {
                    GUID = guid,
                    Name = (string)(jn["Name"] ?? view?["Name"]) ?? "",
                    IsSetAsInput = (bool?)(jn["IsSetAsInput"] ?? view?["IsSetAsInput"]) ?? false,
                    IsSetAsOutput = (bool?)(jn["IsSetAsOutput"] ?? view?["IsSetAsOutput"]) ?? false,
                    HasInputValue = inputValue != null,
                    InputValue = inputValue == null || inputValue.Type == JTokenType.String || inputValue.Type == JTokenType.Null
                        ? (string)inputValue : inputValue.ToString(Formatting.None),
                    ErrorMessage = (string)jn["Error"],
                    WarningMessage = (string)jn["Warning"],
                    InPorts = PortIds(jn["Inputs"]),
                    OutPorts = PortIds(jn["Outputs"])
                });
            }
            foreach (JObject c in (dyn["Connectors"] as JArray ?? new JArray()).OfType<JObject>())
                workspace.connectors.Add(((string)c["Start"], (string)c["End"]));
            return workspace;
        }

        private static List<string> PortIds(JToken ports)
            => (ports as JArray ?? new JArray()).OfType<JObject>().Select(p => (string)p["Id"]).ToList();

        /// <summary>Evaluates the graph at once and raises EvaluationCompleted before returning.</summary>
        public void Run()
        {
            foreach (NodeModel n in NodeList)
            {
                n.State = ElementState.Active;
                n.NodeInfos.Clear();
                n.Value = null;
            }
            Dictionary<NodeModel, bool> done = new Dictionary<NodeModel, bool>(); // false while being evaluated
            foreach (NodeModel n in NodeList) Evaluate(n, done);

            EvaluationCompleted?.Invoke(this, new EvaluationCompletedEventArgs(!NodeList.Any(n => n.IsInErrorState)));
        }

        private void Evaluate(NodeModel node, Dictionary<NodeModel, bool> done)
        {
            if (done.TryGetValue(node, out bool finished))
            {
                if (!finished) SetError(node, "The node is on a cycle.");
                return;
            }
            done[node] = false;

            if (node.ErrorMessage != null) SetError(node, node.ErrorMessage);

            NodeModel source = null;
            foreach (string inPort in node.InPorts)
            {
                foreach (var c in connectors.Where(c => c.End == inPort))
                {
                    NodeModel from = NodeList.FirstOrDefault(n => n.OutPorts.Contains(c.Start));
                    if (from == null) SetError(node, "An input is connected to a node that is not in the graph.");
                    else if (source == null) source = from;
                }
            }

            if (node.HasInputValue) node.Value = node.InputValue;
            else if (source != null)
            {
                Evaluate(source, done);
                node.Value = source.Value;
            }

            if (node.IsInErrorState) node.Value = null;
            else if (node.WarningMessage != null)
            {
                node.State = ElementState.Warning;
                node.NodeInfos.Add(new Info(node.WarningMessage, ElementState.Warning));
            }
            done[node] = true;
        }

        private static void SetError(NodeModel node, string message)
        {
            node.State = ElementState.Error;
            node.NodeInfos.Add(new Info(message, ElementState.Error));
        }
    }
}
