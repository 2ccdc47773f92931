/*
 * Holds the persisted record of one application run: owner, state and timestamps, references to
 * its monitoring threads, serialized inputs and the id of the running top-level workflow. The
 * record stores its own runtime type name, so FromText can rebuild a subclass from stored text.
 */
using Melmedex.Monitoring.Core;
using Melmedex.Tools.Common;
using Melmedex.Workflows.Core.Runtime;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Attributes;
using System;

namespace Melmedex.Application.Core
{
    public class Session: IContext
    {
        /// <summary>
        /// Version stamped on every new instance through _objVersion.
        /// </summary>
        public const int _currentVersion = 2;
        public int _objVersion { get; set; } = _currentVersion;

        [BsonId]
        public string _id { get; set; } = ObjectId.GenerateNewId().ToString();

        public Session()
        {
            // Records the runtime type, including subclasses, for FromText to resolve on load.
            _type = GetType().GetTypeAndAssemblyName();
        }

        public string _ownerId { get; set; }
        public string _type { get; set; }

        public string Name { get; set; }

        public string ApplicationId { get; set; }
        public string ApplicationName { get; set; }

        public DateTime StartedTime { get; set; }

        /// <summary>
        /// Stored as the enum name rather than its number.
        /// </summary>
        [BsonRepresentation(BsonType.String)]
        public SessionState State { get; set; }
        public DateTime LastStateChange { get; set; }

        public string WorkflowEngineVersion { get; set; }

        public ThreadReference WorkflowStateThread { get; set; }
        public ThreadReference MainThread { get; set; }
        public ThreadReference WorkflowThread { get; set; }

        public ThreadReference DebugThread { get; set; }
        public ThreadReference AnalyticsThread { get; set; }

        public string Submitter { get; set; }

        public string InputsAsJson { get; set; }

        public string GetId() => _id;

        /// <summary>
        /// Null when no workflow is running; cleared during session teardown.
        /// </summary>
        public string RunningWorkflowId { get; set; }

        public static Session FromText(string txt)
        {
            var document = BsonDocument.Parse(txt);
            // Type.GetType returns null for a name it cannot resolve, in which case the text is
            // read as a plain Session.
            Type type = Type.GetType(document["_type"].AsString);
            if (type == null)
                type = typeof(Session);
            Session session = BsonSerializer.Deserialize(txt, type) as Session;
            return session;
        }

        public void AddWorkflowEvent(WorkflowMessage msg)
        {
            // The event is appended to the session summary keyed by this id, not to this object.
            SessionSummary.AddWorkflowEvent(GetId(), new WorkflowEventInfo(msg));
        }
    }
}
