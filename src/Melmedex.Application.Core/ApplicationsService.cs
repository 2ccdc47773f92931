/*
 * Manages the lifecycle of application sessions. It creates a session with five monitoring threads
 * and starts its workflow through either a remote controller HTTP API or an in-process Controller.
 * It relays interrupt and command requests as topic events and tears the session down when it
 * ends. The collaborators resolved in InitializeAsync (SessionManager, PermissionsService,
 * NotificationManager and the data store) are shared by every other method, so InitializeAsync
 * must run first. Unless the converged job service is registered, workflow state changes, alerts
 * and agent task completions come back in through subscriptions, and a terminal top-level state
 * leads to ClearSessionAsync, which stops instances, removes the session token resource, cleans
 * resources and emails the owner.
 */
using Melmedex.Tools.Common;
using Melmedex.Workflows.Core.Runtime;
using Melmedex.DataModel.Core;
using Melmedex.Workflows.Core.Descriptions;
using System;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Melmedex.Monitoring.Core;
using Melmedex.Permissions.Core;
using Melmedex.Workflows.Agent;
using Melmedex.Workflows.Core.Runtime.Library;
using Melmedex.Workflows.Core;
using Melmedex.Workflows.Core.Json;
using MongoDB.Bson.Serialization.Attributes;
using Melmedex.Monitoring.Core.Destinations;
using System.Net.Http;
using Melmedex.HPC.Users;
using IdentityModel.Client;

namespace Melmedex.Application.Core
{
    /// <summary>
    /// Service that resolves its collaborators from ServiceCollection.Instance at initialization
    /// and on demand, and keeps no per-session state of its own beyond what it writes into Session
    /// objects.
    /// </summary>
    public class ApplicationsService : Service
    {
        /// <summary>
        /// Supplies the data store name, the optional workflow controller endpoint and the bearer
        /// token sent to that endpoint.
        /// </summary>
        readonly ApplicationsServiceSettings _settings;
        /// <summary>
        /// Null until InitializeAsync runs; every session read, update, stop and cleanup in this
        /// class goes through it.
        /// </summary>
        SessionManager _sessionManager;
        PermissionsService _permissionsService;

        /// <summary>
        /// Data store chosen by ApplicationsDataStoreName in InitializeAsync; GetApplication reads
        /// applications from it.
        /// </summary>
        public DataStore Store { get; private set; }

        public ApplicationsService(ApplicationsServiceSettings settings) : base(settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// Lists the services this class resolves during InitializeAsync or later from its handlers
        /// and mail notifications.
        /// </summary>
        public override IEnumerable<Type> GetServicesRequired()
        {
            yield return typeof(DataStoreService);
            yield return typeof(SessionManager);
            yield return typeof(PermissionsService);
            yield return typeof(ExternalUrisService);
            yield return typeof(NotificationManager);
            yield return typeof(Melmedex.Workflows.Agent.AgentManagerService);
        }

        public override async Task InitializeAsync()
        {
            await base.InitializeAsync();

            var dataStoreService = ServiceCollection.Instance.GetService<DataStoreService>();
            Store = dataStoreService.DataStores[_settings.ApplicationsDataStoreName];

            _sessionManager = ServiceCollection.Instance.GetService<SessionManager>();
            _permissionsService = ServiceCollection.Instance.GetService<PermissionsService>();

            NotificationManager = ServiceCollection.Instance.GetService<NotificationManager>();


            // The three handlers are registered only when the converged job service cannot be
            // resolved by its assembly-qualified name; when it is present, this service does not
            // react to workflow state, alerts or agent task completion at all.
            if (ServiceCollection.Instance.TryGetService("Melmedex.HPC.Session.Core.ConvergedJobService, Melmedex.HPC.Session.Core") == null)
            {
                NotificationManager.SubscribeToTopic("WorkflowStateChange", WorkflowStateChanged);
                NotificationManager.SubscribeToTopic("AlertEvent", AlertEventFired);

                ServiceCollection.Instance.GetService<AgentManagerService>().TaskCompleted += TaskCompleted;
            }
        }

        public override void Dispose()
        {
            base.Dispose();
                    
            // Nulling the reference after disposal keeps a second Dispose call from disposing the
            // manager again.
            if (NotificationManager != null)
            {
                NotificationManager.Dispose();
                NotificationManager = null;
            }
        }

        public NotificationManager NotificationManager { get; private set; }

        /// <summary>
        /// Emails the session owner about an alert, and does nothing when no mail service is
        /// registered; the alert's ContextId is treated as a session id.
        /// </summary>
        private Task AlertEventFired(TopicEventData data)
        {
            var mailService = ServiceCollection.Instance.TryGetService<Tools.MailHelper.MailService>();

            if (mailService != null)
            {
                var eventData = data as AlertEventData;
                var session = _sessionManager.TryGetSessionById(eventData.ContextId);
                string portalUri = ServiceCollection.Instance.GetService<ExternalUrisService>().TryGetUri("Portal");
                var userProfile = ServiceCollection.Instance.GetService<UserManager>().GetUserProfile(session._ownerId);

                string alertLevel;
                // Only Information maps to "Notification"; every other level is labelled "Alert",
                // e.g. subject "Alert for job Sim1: disk full".
                switch (eventData.AlertLevel)
                {
                    case AlertLevel.Information:
                        alertLevel = "Notification";
                        break;
                    default:
                        alertLevel = "Alert";
                        break;
                }

                string subject = $"{alertLevel} for job {session.Name}: {eventData.ShortMessage}";
                string text = eventData.Message;
                // Expects the portal URI to end with a slash, so that appending "sessions/" and
                // the id forms the session page path.
                string link = $"{portalUri}sessions/{session._id}";

                string body = Tools.MailHelper.EmailTemplates.GetJobHtmlTemplate(text, link, session.GetId());

                mailService.SendHtmlMail(userProfile.Email, subject, userProfile.Email, body);
            }
            return Task.FromResult(0);
        }

        /// <summary>
        /// Turns an agent task outcome into a custom topic event on the task's session; tasks
        /// without a session id are ignored.
        /// </summary>
        private void TaskCompleted(AgentManagerService manager, TaskEventArgs args)
        {
            if (String.IsNullOrEmpty(args.SessionId)) return;

            CustomEventData data;
            // Completed and Interrupted get their own event types; any other state, including ones
            // added later, is reported as a failure.
            if (args.State == AgentTaskState.Completed)
                data = new CompletedAgentTaskCustomEventData();
            else if (args.State == AgentTaskState.Interrupted)
                data = new InterruptedAgentTaskCustomEventData();
            else
                data = new FailedAgentTaskCustomEventData();

            data.Data = args.Message;
            data.BlockId = args.TaskId;
            // The id is built only from state and task id, e.g. "TaskCompleted_Failed_t42", so a
            // repeated report of the same outcome yields the same message id.
            data.MessageId = $"TaskCompleted_{args.State}_{args.TaskId}";
            Session session = _sessionManager.GetSessionById(args.SessionId);
            NotificationManager.PublishTopicEventAsync(session, data);
        }

        /// <summary>
        /// With a running workflow, a hard interrupt publishes an abort request and falls back to
        /// ForceInterruptAsync if publishing throws; a soft interrupt only publishes, with no
        /// fallback. Without a running workflow the session is force-interrupted directly.
        /// </summary>
        public async Task InterruptAsync(Session session, bool hard = true)
        {
            if (session.RunningWorkflowId != null)
            {
                if (hard)
                {
                    try
                    {
                        var data = new InterruptRequestedCustomEventData()
                        {
                            BlockId = session.RunningWorkflowId,
                            MessageId = $"Abort_{session.RunningWorkflowId}"
                        };
                        await NotificationManager.PublishTopicEventAsync(session, data);                    
                    }
                    catch (Exception)
                    {
                        await ForceInterruptAsync(session);
                    }
                }
                else
                {
                    var data = new SoftInterruptRequestedCustomEventData()
                    {
                        BlockId = session.RunningWorkflowId,
                        MessageId = $"Interrupt_{session.RunningWorkflowId}"
                    };
                    await NotificationManager.PublishTopicEventAsync(session, data);
                }
            }
            else
            {
                await ForceInterruptAsync(session);
            }
        }

        /// <summary>
        /// Sends a command to the running workflow as a topic event and returns the event's
        /// RequestId, or null without sending anything when no workflow is running.
        /// </summary>
        public async Task<string> RunCommandAsync(Session session, string commandName, string workflowPath, Dictionary<string, string> inputs, string noDoublonKey = null)
        {
            if (session.RunningWorkflowId != null)
            {
                var data = new RunCommandEventData()
                {
                    BlockId = session.RunningWorkflowId,
                    Command = commandName,
                    WorkflowPath = workflowPath,
                    Inputs = inputs
                };

                if (noDoublonKey != null)
                {
                    // A fixed id per command and key, e.g. "RunCommand_export_k1", lets repeated
                    // submissions share one message id; without a key the id is left at its
                    // default.
                    data.MessageId = $"RunCommand_{commandName}_{noDoublonKey}";
                }
                await NotificationManager.PublishTopicEventAsync(session, data);

                return data.RequestId;
            }

            return null;
        }

        /// <summary>
        /// Marks the session Interrupted and persists that before stopping it, so the state and
        /// timestamp are stored even if ForceStop or the teardown fails.
        /// </summary>
        public virtual async Task ForceInterruptAsync(Session session)
        {
            session.State = SessionState.Interrupted;
            session.LastStateChange = DateTime.UtcNow;
            _sessionManager.UpdateSession(session);

            _sessionManager.ForceStop(session);

            await ClearSessionAsync(session);
        }

        /// <summary>
        /// Shared teardown, reached from ForceInterruptAsync and from terminal workflow states. It
        /// expects session.State and LastStateChange to be set already, since both are copied into
        /// the summary and the email.
        /// </summary>
        private async Task ClearSessionAsync(Session session)
        {
            var mailService = ServiceCollection.Instance.TryGetService<Tools.MailHelper.MailService>();

            // After this, InterruptAsync on the same session goes straight to the force path and
            // RunCommandAsync returns null.
            session.RunningWorkflowId = null;

            try
            {
                // Summary writes are best effort; any exception is swallowed so teardown
                // continues.
                SessionSummary.UpdateProperty(session.GetId(), x => x.State, session.State);
                SessionSummary.UpdateProperty(session.GetId(), x => x.CompletedTime, session.LastStateChange);
            }
            catch { }

            // Delete running workflow instances
            if (!String.IsNullOrEmpty(_settings.WorkflowControllerApiEndpoint))
            {
                // With an endpoint configured, instances are removed by a DELETE to
                // "clear?session=<id>" relative to the controller address with the bearer token;
                // otherwise the in-process Controller clears them if one is registered.
                HttpClient client = new HttpClient();
                if (string.IsNullOrWhiteSpace(_settings.WorkflowControllerApiEndpoint))
                {
                    throw new InvalidOperationException("Could not determine WorkflowControllerApiEndpoint");
                }
                client.BaseAddress = new Uri(_settings.WorkflowControllerApiEndpoint);
                client.SetBearerToken(_settings.WorkflowApiToken);
                client.DeleteAsync("clear?session=" + session.GetId());
            }
            else
            {
                Controller controller = ServiceCollection.Instance.GetService<Controller>();
                if (controller != null)
                    controller.ClearInstances(session.GetId());
            }

            // Removes the permission resource named after the session, e.g. "token_64ab12".
            _permissionsService.DeleteResource("token_" + session.GetId());

            try
            {
                SessionSummary.UpdateProperty(session.GetId(), x => x.State, session.State);
                SessionSummary.UpdateProperty(session.GetId(), x => x.CompletedTime, session.LastStateChange);
            }
            catch { }

            // Failures while cleaning resources are swallowed so the completion message and email
            // still go out.
            try
            {
                // Clean resources
                await _sessionManager.CleanResourcesAsync(session);
            }
            catch (Exception)
            {

            }

            if (mailService != null)
            {
                // Notifications
                string portalUri = ServiceCollection.Instance.GetService<ExternalUrisService>().TryGetUri("Portal");
                var userProfile = ServiceCollection.Instance.GetService<UserManager>().GetUserProfile(session._ownerId);

                string status;
                string statusPast;
                // Builds subject and sentence fragments, e.g. Interrupted gives "Job Interrupted -
                // Sim1" and "has been interrupted"; an unlisted state such as SoftInterrupted
                // gives "status changed: SoftInterrupted".
                switch (session.State)
                {
                    case SessionState.Completed:
                        status = "Completed";
                        statusPast = "completed";
                        break;
                    case SessionState.Failed:
                        status = "Failed";
                        statusPast = "failed";
                        break;
                    case SessionState.Interrupted:
                        status = "Interrupted";
                        statusPast = "been interrupted";
                        break;
                    default:
                        status = "status changed: " + session.State.ToString();
                        statusPast = "change status to " + session.State.ToString();
                        break;
                }
                // The completion line goes to the session's main transcript thread only when a
                // Monitor instance exists.
                if (Monitor.Instance != null)
                    Monitor.Instance.LogMainMessageAsync(session.MainThread, $"The job has {statusPast}.", true);

                string subject = $"Job {status} - {session.Name}";

                string link = $"{portalUri}sessions/{session._id}";
                string body = Melmedex.Tools.MailHelper.EmailTemplates.GetJobHtmlTemplate($"The job '{session.Name}' has {statusPast}.", link, session.GetId());

                // Blocks until the mail is sent; a send failure surfaces here as an
                // AggregateException from Wait.
                mailService.SendHtmlMail(userProfile.Email, subject, userProfile.Email, body).Wait();
            }
        }

        /// <summary>
        /// Mirrors the state of a top-level workflow (no parent id) onto its session; ContextId is
        /// used as the session id and child workflow events are ignored.
        /// </summary>
        private Task WorkflowStateChanged(TopicEventData dataBase)
        {
            var data = dataBase as WorkflowStateChangeEventData;

            if (data.ParentWorkflowId == null)
            {
                var session = _sessionManager.TryGetSessionById(data.ContextId);
                bool bStop = false;

                // Running only updates the session; Completed, Failed, Interrupted and
                // SoftInterrupted also trigger teardown; any other state returns without touching
                // the session.
                switch (data.State)
                {
                    case BlockState.Completed:
                        session.State = SessionState.Completed;
                        bStop = true;
                        break;
                    case BlockState.Failed:
                        session.State = SessionState.Failed;
                        bStop = true;
                        break;
                    case BlockState.Running:
                        session.State = SessionState.Running;
                        break;
                    case BlockState.Interrupted:
                        session.State = SessionState.Interrupted;
                        bStop = true;
                        break;
                    case BlockState.SoftInterrupted:
                        session.State = SessionState.SoftInterrupted;
                        bStop = true;
                        break;
                    default:
                        return Task.FromResult(0);
                }
                // This timestamp becomes the CompletedTime written to the summary during teardown.
                session.LastStateChange = DateTime.UtcNow;

                _sessionManager.UpdateSession(session);

                // The session is persisted before teardown, so the terminal state is stored even
                // if ClearSessionAsync throws.
                if (bStop == true)
                    return ClearSessionAsync(session);
            }
            return Task.FromResult(0);
        }

        public virtual Session ModifySession(string sessionId, string name, Melmedex.Application.Core.Application application, Dictionary<string, object> options)
        {
            return _sessionManager.ModifySession(sessionId, name, application, options);
        }

        /// <summary>
        /// Creates and stores the session first, then creates its threads, which only assign thread
        /// references on the object, and persists again so those references are saved.
        /// </summary>
        public async Task<Session> InitSessionAsync(string name, Melmedex.Application.Core.Application application, string userId, string submitter, Dictionary<string, object> options)
        {
            Session session = await _sessionManager.CreateSessionAsync(name, application._id, application.Name, userId, submitter, options);

            await Monitor.InstancePublishGlobalMessageAsync("Debug", "Storing session...");

            _sessionManager.StoreSession(session);

            await CreateDefaultSessionThreadsAsync(session);

            _sessionManager.UpdateSession(session);

            return session;
        }

        /// <summary>
        /// Creates the five DebugData threads every session needs, each with a fresh ObjectId and
        /// owned by the session owner, and records their references on the session without
        /// persisting it. Only the workflow state thread is Updatable.
        /// </summary>
        public static async Task CreateDefaultSessionThreadsAsync(Session session)
        {
            var workflowEventOrStateMessageThreadRef = await Monitor.InstanceCreateThreadAsync(new MessageThread()
            {
                Category = ThreadCategory.DebugData,
                Description = "Store workflow event or state change.",
                Complete = false,
                MessageType = typeof(Melmedex.Workflows.Core.Runtime.WorkflowMessage).GetTypeAndAssemblyName(),
                Name = "WorkflowEventOrState",
                ParentMessageThreadId = null,
                Session = session._id,
                _id = MongoDB.Bson.ObjectId.GenerateNewId().ToString(),
                _ownerId = session._ownerId
            });
            session.WorkflowThread = workflowEventOrStateMessageThreadRef;

            var mainTranscriptThreadRef = await Monitor.InstanceCreateThreadAsync(new MessageThread()
            {
                Category = ThreadCategory.DebugData,
                Description = "Main transcript",
                Complete = false,
                MessageType = typeof(System.String).GetTypeAndAssemblyName(),
                Name = "MainTranscript",
                ParentMessageThreadId = null,
                Session = session._id,
                _id = MongoDB.Bson.ObjectId.GenerateNewId().ToString(),
                _ownerId = session._ownerId
            });
            session.MainThread = mainTranscriptThreadRef;

            var workflowStateMessageThreadRef = await Monitor.InstanceCreateThreadAsync(new MessageThread()
            {
                Category = ThreadCategory.DebugData,
                Description = "Workflow state",
                Complete = false,
                MessageType = typeof(Melmedex.Workflows.Core.Runtime.WorkflowStateMessage).GetTypeAndAssemblyName(),
                Name = "WorkflowState",
                ParentMessageThreadId = null,
                Session = session._id,
                _id = MongoDB.Bson.ObjectId.GenerateNewId().ToString(),
                _ownerId = session._ownerId,
                Updatable = true
            });
            session.WorkflowStateThread = workflowStateMessageThreadRef;

            var debugMessageThreadRef = await Monitor.InstanceCreateThreadAsync(new MessageThread()
            {
                Category = ThreadCategory.DebugData,
                Description = "Debug",
                Complete = false,
                MessageType = typeof(DebugMessage).GetTypeAndAssemblyName(),
                Name = "Debug",
                ParentMessageThreadId = null,
                Session = session._id,
                _id = MongoDB.Bson.ObjectId.GenerateNewId().ToString(),
                _ownerId = session._ownerId
            });
            session.DebugThread = debugMessageThreadRef;

            var analyticsMessageThreadRef = await Monitor.InstanceCreateThreadAsync(new MessageThread()
            {
                Category = ThreadCategory.DebugData,
                Description = "Analytics",
                Complete = false,
                MessageType = typeof(AnalyticsMessage).GetTypeAndAssemblyName(),
                Name = "Analytics",
                ParentMessageThreadId = null,
                Session = session._id,
                _id = MongoDB.Bson.ObjectId.GenerateNewId().ToString(),
                _ownerId = session._ownerId
            });
            session.AnalyticsThread = analyticsMessageThreadRef;
        }

        /// <summary>
        /// Order matters: the session manager resets the session, the old threads are replaced,
        /// then the workflow starts and writes its first state message into the new state thread.
        /// </summary>
        public async Task RestartSessionAsync(Session session, Melmedex.Application.Core.Application application, Dictionary<string, object> inputValues)
        {
            _sessionManager.RestartSession(session);

            await ResetAllMessageThreads(session);

            await RunSessionAsync(session, application, inputValues);
        }

        /// <summary>
        /// Deletes every thread of the session and recreates the default set, so the session gets
        /// new thread references.
        /// </summary>
        private static async Task ResetAllMessageThreads(Session session)
        {
            await Monitor.Instance.DeleteAllThreadsAsync(session.GetId());
            await CreateDefaultSessionThreadsAsync(session);
        }

        /// <summary>
        /// Starts the workflow named by the application's first Exec entry. First throws if Execs
        /// is empty, and a missing workflow description also throws before anything is sent. On
        /// success the session holds the inputs JSON, the running workflow id and the engine
        /// version.
        /// </summary>
        public async Task RunSessionAsync(Session session, Melmedex.Application.Core.Application application, Dictionary<string, object> inputValues)
        {
            // Publishes an empty state message so the state thread starts from a blank state.
            await Monitor.InstancePublishMessageAsync(session.WorkflowStateThread, new WorkflowStateMessage());

            string wfName = application.Execs.First().Workflow;
            var workflowDescription = application.Workflows.FirstOrDefault(w => w.Name == wfName);
            if (workflowDescription == null)
            {
                throw new Exception($"Can't find workflow {wfName}.");
            }

            // Storage reference inputs are updated before the inputs are serialized or handed to
            // the controller, so both paths use the updated values.
            _sessionManager.UpdateStorageReferenceInputs(inputValues);

            if (!String.IsNullOrEmpty(_settings.WorkflowControllerApiEndpoint))
            {
                HttpClient client = new HttpClient() { BaseAddress = new Uri(_settings.WorkflowControllerApiEndpoint) };
                client.SetBearerToken(_settings.WorkflowApiToken);

                // Inputs are serialized with full type names so they can be rebuilt with their
                // types; the whole request then uses Auto type handling.
                var data = new Melmedex.Workflows.Core.DataModel.InstantiateRequestData()
                {
                    Inputs = JsonConvert.SerializeObject(inputValues, Formatting.Indented, new JsonSerializerSettings() { TypeNameHandling = TypeNameHandling.All }),
                    SessionId = session.GetId(),
                    WorkflowDescription = workflowDescription.ConvertToJson()
                };

                var resp = await client.PostAsync("instantiate", new StringContent(JsonConvert.SerializeObject(data, new JsonSerializerSettings() { TypeNameHandling = TypeNameHandling.Auto }), System.Text.Encoding.UTF8, "application/json"));
                // A non-success response throws before any session field is changed.
                if (!resp.IsSuccessStatusCode)
                {
                    throw new Exception("Instantiate error: " + resp.ReasonPhrase);
                }

                var responseDataJson = await resp.Content.ReadAsStringAsync();
                Melmedex.Workflows.Core.DataModel.InstantiateResponseData response = JsonConvert.DeserializeObject<Melmedex.Workflows.Core.DataModel.InstantiateResponseData>(responseDataJson);

                session.InputsAsJson = data.Inputs;
                // The remote state id becomes the running workflow id that later interrupts,
                // commands and state events refer to.
                session.RunningWorkflowId = response.StateId;
                session.WorkflowEngineVersion = response.Version;
            }
            else
            {
                // If no Controller is registered, the inputs, running id and engine version are
                // not set, but the session is still updated and the start event published below.
                Controller controller = ServiceCollection.Instance.GetService<Controller>();
                if (controller != null)
                {
                    // Instance path is a slash plus the workflow name, e.g. "/Main".
                    var wf = controller.InstanciateWorkflow(session, workflowDescription, inputValues, "/"+workflowDescription.Name) as WorkflowInstance;
                    session.InputsAsJson = JsonConvert.SerializeObject(inputValues, Formatting.Indented, new JsonSerializerSettings() { TypeNameHandling = TypeNameHandling.All });
                    session.RunningWorkflowId = wf.InstanceState.Id;
                    session.WorkflowEngineVersion = controller.Version;
                }
            }

            _sessionManager.UpdateSession(session);
            SessionSummary.UpdateProperty(session.GetId(), x => x.WorkflowEngineVersion, session.WorkflowEngineVersion);

            // Announces the start with the "__workflow_start__" action on the running workflow id.
            await NotificationManager.PublishActionEventAsync(session, null, session.RunningWorkflowId, "__workflow_start__");

            var mailService = ServiceCollection.Instance.TryGetService<Tools.MailHelper.MailService>();

            if (mailService != null)
            {
                // Notifications
                string portalUri = ServiceCollection.Instance.GetService<ExternalUrisService>().TryGetUri("Portal");
                var userProfile = ServiceCollection.Instance.GetService<UserManager>().GetUserProfile(session._ownerId);

                string subject = $"Job Started - {session.Name}";

                string link = $"{portalUri}sessions/{session._id}";
                string body = Melmedex.Tools.MailHelper.EmailTemplates.GetJobHtmlTemplate($"The job '{session.Name}' has started.", link, session.GetId());

                await mailService.SendHtmlMail(userProfile.Email, subject, userProfile.Email, body);
            }
        }

        /// <summary>
        /// Looks up an application by id in the store chosen during initialization.
        /// </summary>
        public Melmedex.Application.Core.Application GetApplication(string applicationId)
        {
            return Store.GetObjectById<Application>(applicationId);
        }
    }
}
