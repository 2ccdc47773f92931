/*
 * Stored application document for MongoDB. It holds metadata, workflow and exec definitions, and
 * an ordered list of UI templates that GetTemplate picks from by session state and workflow name.
 */
using Melmedex.Workflows.Core.Descriptions;
using System.Collections.Generic;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace Melmedex.Application.Core
{
    public class UITemplate
    {
        public string TemplateName { get; set; }

        public SessionState? State { get; set; }

        public string WorkflowName { get; set; }
    }

    public class QueueFilter
    {
        public string Product { get; set; }
        public string Version { get; set; }
        public string Region { get; set; }
        public bool OnlyClusters { get; set; }
    }

    public class Application
    {
        public const int _currentVersion = 1;
        public string _ownerId { get; set; }

        public int _objVersion { get; set; } = _currentVersion;
        /// <summary>
        /// A fresh ObjectId string is assigned on construction. A stored id replaces it when the
        /// object is loaded.
        /// </summary>
        [BsonId] public string _id { get; set; } = ObjectId.GenerateNewId().ToString();
        public bool _public { get; set; } = true;
        public string Version { get; set; }
        public string Guid { get; set; }
        public string Name { get; set; }

        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string Icon { get; set; }
        public string InputConditions { get; set; }

        public QueueFilter QueueFilter { get; set; }
        public string Author { get; set; }

        /// <summary>
        /// Stored in BSON as the enum name string.
        /// </summary>
        [BsonRepresentation(BsonType.String)]
        public ApplicationType ApplicationType { get; set; }
        
        public string ResourceReference { get; set; }

        public bool ShouldCheckInternalCredits { get; set; } = true;
        public List<UITemplate> UITemplates { get; set; } = new List<UITemplate>();

        /// <summary>
        /// Returns the first template, in list order, whose State is unset or equal to state and
        /// whose WorkflowName is unset or equal to the workflow name. Unset fields act as
        /// wildcards, so an earlier wildcard entry hides later, more specific ones. The result is
        /// null for a null workflowId or when nothing matches.
        /// </summary>
        public string GetTemplate(SessionState state, string workflowId)
        {
            if (workflowId == null)
                return null;

            // The workflow name is the text before the first ':', so "Main:42" gives "Main". An id
            // with no ':' is used whole.
            var wfName = workflowId.Split(':')[0];

            foreach (var t in UITemplates)
                if ((!t.State.HasValue || t.State == state) && (t.WorkflowName == null || t.WorkflowName == wfName)) 
                    return t.TemplateName;

            return null;
        }

        public List<WorkflowDescription> Workflows { get; set; }
        public List<Exec> Execs { get; set; }
    }
}
