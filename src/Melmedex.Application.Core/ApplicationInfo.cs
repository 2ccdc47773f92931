/*
 * Builds a serializable summary of an Application. The constructor copies the metadata, indexes
 * execs by workflow name and workflow inputs by workflow name, and builds a state tree from the
 * first workflow only. FillWorkflow builds the tree recursively. Each block becomes a child whose
 * name is its slash-separated path. A block that refers to a subworkflow recurses into it, and
 * action connections become LinkedNodes among sibling nodes. The constructor leaves Commands
 * empty.
 */
using System.Collections.Generic;
using System.Linq;
using Melmedex.Workflows.Core.Descriptions;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Melmedex.Workflows.Core.Runtime;

namespace Melmedex.Application.Core
{
    public class StateNode
    {
        public string Name { get; set; }
        public int Level { get; set; }
        public string FirstChild { get; set; }

        public StateMonitoring StateMonitoring { get; set; }
        public List<StateNode> LinkedNodes { get; set; } = new List<StateNode>();

        public Dictionary<string, StateNode> Childs { get; set; } = new Dictionary<string, StateNode>();
    }

    public class ApplicationInfo
    {
        public ApplicationInfo()
        {
        }

        public ApplicationInfo(Application app)
        {
            Id = app._id;
            Guid = app.Guid;
            Name = app.Name;
            // Falls back to Name when DisplayName is null or empty.
            DisplayName = string.IsNullOrEmpty(app.DisplayName) ? app.Name : app.DisplayName;
            Version = app.Version;
            Description = app.Description;
            if (!string.IsNullOrEmpty(app.Icon))
                Icon = $"app://{Id}/{app.Icon}";
            if (!string.IsNullOrEmpty(app.InputConditions))
                InputConditions = $"app://{Id}/{app.InputConditions}";
            Author = app.Author;
            QueueFilter = app.QueueFilter;
            ApplicationType = app.ApplicationType;

            // Expose all execs as well
            foreach (var exec in app.Execs)
            {
                // Dictionary.Add throws if two execs name the same workflow. The loop below
                // likewise throws on duplicate workflow names.
                Execs.Add(exec.Workflow, exec);
            }

            foreach (var w in app.Workflows)
                Workflows.Add(w.Name, w.CustomInputs);

            // Only the first workflow is the root of the tree. With no workflows, StateRoot stays
            // null.
            var baseFlow = app.Workflows.FirstOrDefault();
            if (baseFlow == null)
                return;

            // A workflow named "Main" gets the root path "/Main". All deeper node names extend
            // this path.
            var nodes = new StateNode
            {
                Name = $"/{baseFlow.Name}",
                Level = 0,
                StateMonitoring = new StateMonitoring
                {
                    Caption = baseFlow.Name,
                    DisplayType = StateMonitoringDisplayType.Normal,
                    EmbeddedTo = null
                }
            };

            StateRoot = nodes;

            FillWorkflow(baseFlow, nodes);
        }

        private void FillWorkflow(WorkflowDescription w, StateNode parent)
        {
            // For example, with main action "start", FirstChild becomes "/Main/start".
            parent.FirstChild = parent.Name + "/" + w.MainAction;
            var allNodes = new Dictionary<string, StateNode>();
            foreach (var a in w.Blocks)
            {
                // A block type without '@' is looked up as a subworkflow name. Types containing
                // '@' stay leaf nodes.
                var isSubworkflow = !a.Type.Contains("@");

                var node = new StateNode
                {
                    Level = parent.Level + 1,
                    Name = parent.Name + "/" + a.Name,
                    StateMonitoring = a.StateMonitoring
                };
                // Duplicate block names within one workflow make Add throw.
                parent.Childs.Add(node.Name, node);
                // Keyed by the bare block name and local to this call, so connections resolve only
                // among blocks of the same workflow level.
                allNodes.Add(a.Name, node);

                if (isSubworkflow)
                {
                    var subworkflow = w.SubWorkflows.FirstOrDefault(o => o.Name == a.Type);
                    // A type with no matching subworkflow leaves the node as a leaf.
                    if (subworkflow != null)
                    {
                        FillWorkflow(subworkflow, node);
                    }
                }

            }

            // Links are added in a second pass, after every node at this level exists, so a
            // connection to a later block still resolves.
            var actions = w.Blocks.Where(o => o is ActionDescription);
            foreach (ActionDescription a in actions)
            {
                var node = allNodes[a.Name];
                foreach (var conn in a.ConnectTo)
                {
                    // The indexer throws KeyNotFoundException if a connection names a block that
                    // is not at this level.
                    node.LinkedNodes.Add(allNodes[conn.Action]);
                }
            }
        }

        public StateNode StateRoot { get; set; }

        public string Id { get; set; }
        public string Guid { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string Icon { get; set; }
        public string InputConditions { get; set; }
        public QueueFilter QueueFilter { get; set; }
        public string Version { get; set; }
        public string Author { get; set; }

        public Dictionary<string, List<InOutDescription>> Workflows { get; set; } =
            new Dictionary<string, List<InOutDescription>>();

        public Dictionary<string, List<CommandDescription>> Commands { get; set; } =
            new Dictionary<string, List<CommandDescription>>();

        public Dictionary<string, Exec> Execs { get; set; } =
            new Dictionary<string, Exec>();

        /// <summary>
        /// Serialized to JSON as the enum member name rather than its number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public ApplicationType ApplicationType { get; set; }
    }
}
