// Stand-in for Melmedex.Workflows.Core (Runtime, Descriptions, Definitions, Settings, DataModel, Json),
// the maker's workflow engine (not served by any registry). A plain stand-in: the Controller keeps
// the instances that it is asked for and executes no workflow; NotificationManager runs topics in process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Melmedex.DataModel.Core.Definitions;
using Melmedex.Tools.Common;
using Melmedex.Workflows.Core.Descriptions;
using Melmedex.Workflows.Core.Settings;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using Newtonsoft.Json;

namespace Melmedex.Workflows.Core.Descriptions
{
    public class WorkflowDescription
    {
        public string Name { get; set; }
        public string MainAction { get; set; }
        public List<InOutDescription> CustomInputs { get; set; } = new List<InOutDescription>();
        public List<BlockDescription> Blocks { get; set; } = new List<BlockDescription>();
        public List<WorkflowDescription> SubWorkflows { get; set; } = new List<WorkflowDescription>();
    }

    // A block whose Type names a sub-workflow; an ActionDescription's Type is "<action>@<library>".
    [BsonKnownTypes(typeof(ActionDescription))]
    public class BlockDescription
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public StateMonitoring StateMonitoring { get; set; }
    }

    public class ActionDescription : BlockDescription
    {
        public List<ConnectionDescription> ConnectTo { get; set; } = new List<ConnectionDescription>();
    }

    public class ConnectionDescription
    {
        public string Action { get; set; }
    }

    public class InOutDescription
    {
        public string Name { get; set; }
        public string Type { get; set; }
    }

    public class CommandDescription
    {
        public string Name { get; set; }
    }

    public enum StateMonitoringDisplayType
    {
        Normal
    }

    public class StateMonitoring
    {
        public string Caption { get; set; }
        public StateMonitoringDisplayType DisplayType { get; set; }
        public string EmbeddedTo { get; set; }
    }
}

namespace Melmedex.Workflows.Core.Json
{
    public static class JsonExtensions
    {
        public static string ConvertToJson(this WorkflowDescription description)
        {
            return JsonConvert.SerializeObject(description, new JsonSerializerSettings() { TypeNameHandling = TypeNameHandling.Auto });
        }
    }
}

namespace Melmedex.Workflows.Core.DataModel
{
    public class InstantiateRequestData
    {
        public string Inputs { get; set; }
        public string SessionId { get; set; }
        public string WorkflowDescription { get; set; }
    }

    public class InstantiateResponseData
    {
        public string StateId { get; set; }
        public string Version { get; set; }
    }
}

namespace Melmedex.Workflows.Core.Settings
{
    public class ControllerSettings : ServiceSettings
    {
        public ControllerSettings()
        {
            Type = typeof(Runtime.Controller).GetTypeAndAssemblyName();
        }

        public string Version { get; set; }

        [JsonIgnore]
        public Func<string, Runtime.IContext> GetContextFunc { get; set; }
    }

    public class NotificationManagerSettings : ServiceSettings
    {
        public NotificationManagerSettings()
        {
            Type = typeof(NotificationManager).GetTypeAndAssemblyName();
            ServiceType = typeof(NotificationManager).GetTypeAndAssemblyName();
        }
    }
}

namespace Melmedex.Workflows.Core.Definitions
{
    public class ActionDefinition
    {
        public ActionDefinition(string library, string category, string name, Type actionType)
        {
            Library = library;
            Category = category;
            Name = name;
            ActionType = actionType;
        }

        public string Library { get; }
        public string Category { get; }
        public string Name { get; }
        public Type ActionType { get; }
        public PropertyDefinitions Inputs { get; } = new PropertyDefinitions();
    }

    public class LibraryDefinition
    {
        public LibraryDefinition(string name, string description)
        {
            Name = name;
            Description = description;
        }

        public string Name { get; }
        public string Description { get; }
        public List<ActionDefinition> Definitions { get; } = new List<ActionDefinition>();

        public void AddDefinition(Func<string, ActionDefinition> getDefinition)
        {
            Definitions.Add(getDefinition(Name));
        }
    }
}

namespace Melmedex.Workflows.Core.Runtime
{
    public interface IContext
    {
        string GetId();
    }

    public class PropertyValues : Dictionary<string, object>
    {
        public Task<object> GetPropertyValueAsync(string name)
        {
            return Task.FromResult(TryGetValue(name, out var value) ? value : null);
        }
    }

    public class ActionInstanceState
    {
        public string Id { get; set; }
        public string ContextId { get; set; }
        public PropertyValues Inputs { get; set; } = new PropertyValues();
    }

    public abstract class ActionInstance
    {
        readonly Controller _controller;

        public ActionInstance(Controller controller, ActionInstanceState instanceState)
        {
            _controller = controller;
            InstanceState = instanceState;
        }

        public ActionInstanceState InstanceState { get; }
        public PropertyValues Inputs => InstanceState.Inputs;
        public IContext Context => _controller.ControllerSettings.GetContextFunc(InstanceState.ContextId);

        protected abstract Task InternalExecuteAsync();

        // For the engine: runs the action.
        public Task ExecuteAsync()
        {
            return InternalExecuteAsync();
        }
    }

    public class WorkflowInstance : ActionInstance
    {
        public WorkflowInstance(Controller controller, ActionInstanceState instanceState) : base(controller, instanceState)
        {
        }

        // The stand-in executes no workflow.
        protected override Task InternalExecuteAsync()
        {
            return Task.CompletedTask;
        }
    }

    public class Controller : Service
    {
        public Controller(ControllerSettings settings) : base(settings)
        {
            ControllerSettings = settings;
        }

        public ControllerSettings ControllerSettings { get; }
        public string Version => ControllerSettings.Version;

        // The instances kept for each context, readable by the host.
        public Dictionary<string, List<WorkflowInstance>> Instances { get; } = new Dictionary<string, List<WorkflowInstance>>();

        public WorkflowInstance InstanciateWorkflow(IContext context, WorkflowDescription description, Dictionary<string, object> inputs, string path)
        {
            var state = new ActionInstanceState() { Id = $"{description.Name}:{ObjectId.GenerateNewId()}", ContextId = context.GetId() };
            foreach (var input in inputs ?? new Dictionary<string, object>())
                state.Inputs[input.Key] = input.Value;

            var instance = new WorkflowInstance(this, state);
            lock (Instances)
            {
                if (!Instances.TryGetValue(state.ContextId, out var list))
                    Instances[state.ContextId] = list = new List<WorkflowInstance>();
                list.Add(instance);
            }
            return instance;
        }

        public void ClearInstances(string contextId)
        {
            lock (Instances)
            {
                Instances.Remove(contextId);
            }
        }
    }

    public abstract class TopicEventData
    {
        public abstract string TopicName { get; }
        public string ContextId { get; set; }
        public string MessageId { get; set; }
    }

    public delegate Task TopicEventDelegate(TopicEventData data);

    public class ActionEventData : TopicEventData
    {
        public override string TopicName => "ActionEvent";
        public string BlockId { get; set; }
        public string ActionName { get; set; }
        public object Value { get; set; }
    }

    public enum BlockState
    {
        Running,
        Completed,
        Failed,
        Interrupted,
        SoftInterrupted
    }

    public class WorkflowStateChangeEventData : TopicEventData
    {
        public override string TopicName => "WorkflowStateChange";
        public string ParentWorkflowId { get; set; }
        public BlockState State { get; set; }
    }

    public class WorkflowMessage
    {
        public DateTime DateTime { get; set; } = DateTime.UtcNow;
        public string BlockId { get; set; }
        public string BlockName { get; set; }
        public string BlockType { get; set; }
        public string ParentWorkflowId { get; set; }
        public string EventOrState { get; set; }
    }

    public class WorkflowStateMessage
    {
    }
}

namespace Melmedex.Workflows.Core.Runtime.Library
{
    // Each kind's topic is its name without "CustomEventData": "InterruptRequested", "CompletedAgentTask", ...
    public abstract class CustomEventData : Runtime.TopicEventData
    {
        public override string TopicName => GetType().Name.Replace("CustomEventData", "");
        public string BlockId { get; set; }
        public object Data { get; set; }
    }

    public class CompletedAgentTaskCustomEventData : CustomEventData
    {
    }

    public class InterruptedAgentTaskCustomEventData : CustomEventData
    {
    }

    public class FailedAgentTaskCustomEventData : CustomEventData
    {
    }

    public class InterruptRequestedCustomEventData : CustomEventData
    {
    }

    public class SoftInterruptRequestedCustomEventData : CustomEventData
    {
    }

    public class RunCommandEventData : Runtime.TopicEventData
    {
        public override string TopicName => "RunCommand";
        public string RequestId { get; } = Guid.NewGuid().ToString();
        public string BlockId { get; set; }
        public string Command { get; set; }
        public string WorkflowPath { get; set; }
        public Dictionary<string, string> Inputs { get; set; }
    }
}

namespace Melmedex.Workflows.Core
{
    public class NotificationManager : Service
    {
        protected readonly NotificationManagerSettings _settings;
        readonly Dictionary<string, List<Runtime.TopicEventDelegate>> _subscribers = new Dictionary<string, List<Runtime.TopicEventDelegate>>();
        readonly HashSet<string> _publishedMessageIds = new HashSet<string>();

        public NotificationManager(NotificationManagerSettings settings) : base(settings)
        {
            _settings = settings;
        }

        public virtual void SubscribeToTopic(string topicName, Runtime.TopicEventDelegate action)
        {
            lock (_subscribers)
            {
                if (!_subscribers.TryGetValue(topicName, out var actions))
                    _subscribers[topicName] = actions = new List<Runtime.TopicEventDelegate>();
                actions.Add(action);
            }
        }

        public virtual void UnsubscribeFromTopic(string topicName, Runtime.TopicEventDelegate action)
        {
            lock (_subscribers)
            {
                if (_subscribers.TryGetValue(topicName, out var actions))
                    actions.Remove(action);
            }
        }

        // Sets the event's context, drops an event whose MessageId was published before, awaits each subscriber.
        public virtual async Task PublishTopicEventAsync(Runtime.IContext context, Runtime.TopicEventData data)
        {
            data.ContextId = context.GetId();
            Runtime.TopicEventDelegate[] actions;
            lock (_subscribers)
            {
                if (data.MessageId != null && !_publishedMessageIds.Add(data.MessageId))
                    return;
                actions = _subscribers.TryGetValue(data.TopicName, out var list) ? list.ToArray() : new Runtime.TopicEventDelegate[0];
            }
            foreach (var action in actions)
                await action(data);
        }

        public Task PublishActionEventAsync(Runtime.IContext context, object value, string blockId, string actionName)
        {
            return PublishTopicEventAsync(context, new Runtime.ActionEventData() { Value = value, BlockId = blockId, ActionName = actionName });
        }
    }
}
