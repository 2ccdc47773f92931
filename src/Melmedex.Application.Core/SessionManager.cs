/*
 * Manages user sessions: SessionManager creates, restarts, modifies, loads and deletes session
 * objects in one data store and mirrors selected fields into a separate summary store keyed by the
 * same id. SessionSummary reaches that summary store through a static property that is resolved
 * again on every call. It writes single properties or list appends by id, so it never loads the
 * whole summary. SessionManager.InitializeAsync must run before its other methods, because it
 * fills the stores, the permissions service and the optional resource manager. Creating a session
 * checks the running-session limit and storage credit, then builds the session, writes its summary
 * and grants the owner permissions.
 */
using Melmedex.DataModel.Core;

using Melmedex.Resource.Core.Count;

using Melmedex.Tools.Common;
using Melmedex.Workflows.Core.Runtime;

using MongoDB.Bson.Serialization.Attributes;

using Newtonsoft.Json;

using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using System.Collections.Generic;
using Melmedex.Permissions.Core;
using Melmedex.Resource.Core;
using Melmedex.Monitoring.Core;

using Task = System.Threading.Tasks.Task;

namespace Melmedex.Application.Core
{
    /// <summary>
    /// Pairs a session state with a progress list that starts empty rather than null.
    /// </summary>
    public class SessionInfo
    {
        public SessionState State { get; set; }
        public List<Workflows.Agent.ProgressInfo> ProgressInfo { get; set; } = new List<Workflows.Agent.ProgressInfo>();
    }

    /// <summary>
    /// SessionSummary.DataStore looks for a service implementing this contract before falling back
    /// to SessionManager.
    /// </summary>
    public interface IStoreSessionSummaries
    {
        DataStore SessionSummaryStore { get; }

    }
    /// <summary>
    /// Summary record keyed by SessionId; its static helpers change the stored copy by id rather
    /// than this instance.
    /// </summary>
    public class SessionSummary
    {
        /// <summary>
        /// Accepts only a lambda whose body is a property access, e.g. s =&gt; s.ApplicationName
        /// sends the name "ApplicationName"; a method call or field access throws before anything
        /// is written.
        /// </summary>
        public static void UpdateProperty<T>(string sessionId, Expression<Func<SessionSummary, T>> exp, T value)
        {
            if (!(exp.Body is MemberExpression))
            {
                throw new Exception("Expression doesn't represent a property of SessionSummary.");
            }

            var me = exp.Body as MemberExpression;
            // MemberType is a flags value, so a zero result means the member is not a property.
            if ((me.Member.MemberType & MemberTypes.Property) == 0)
            {
                throw new Exception("Expression doesn't represent a property of SessionSummary.");
            }

            DataStore.UpdateProperty(sessionId, me.Member.Name, value);
        }

        /// <summary>
        /// The list is addressed by the string "Resources", so it must match the property name
        /// below.
        /// </summary>
        public static void AddResource(string sessionId, ResourceInfo resInfo)
        {
            DataStore.PushToPropertyList(sessionId, "Resources", resInfo);
        }

        public static void AddWorkflowEvent(string sessionId, WorkflowEventInfo evInfo)
        {
            DataStore.PushToPropertyList(sessionId, "WorkflowEvents", evInfo);
        }

        /// <summary>
        /// A non-Session input is round-tripped through JSON into a Session, so only properties
        /// with matching names carry over. Only the listed fields are copied; CompletedTime stays
        /// MinValue, Deleted stays false and the lists start empty.
        /// </summary>
        public static void CreateFromSession(Object sessionObj)
        {
            var session = sessionObj as Session;
            if (session == null)
            {
                session = JsonConvert.DeserializeObject<Session>(JsonConvert.SerializeObject(sessionObj));
            }

            var sessionSummary = new SessionSummary()
            {
                SessionId = session._id,
                ApplicationId = session.ApplicationId,
                ApplicationName = session.ApplicationName,
                StartedTime = session.StartedTime,
                State = session.State,
                Submitter = session.Submitter,
                UserId = session._ownerId
            };
            DataStore.StoreObject(sessionSummary.SessionId, sessionSummary);
        }

        public static SessionSummary Get(string sessionId)
        {
            return DataStore.GetObjectById<SessionSummary>(sessionId);
        }

        /// <summary>
        /// Resolved on each access, not cached: the service registered under this type name wins if
        /// it implements IStoreSessionSummaries, otherwise the SessionManager's summary store is
        /// used.
        /// </summary>
        public static DataStore DataStore
        {
            get
            {
                var service = ServiceCollection.Instance.TryGetService("Melmedex.HPC.Session.Core.ConvergedJobService, Melmedex.HPC.Session.Core") as IStoreSessionSummaries;
                if (service != null)
                {
                    return service.SessionSummaryStore;
                }

                // The fallback store is only set after SessionManager.InitializeAsync has run.
                return ServiceCollection.Instance.GetService<SessionManager>().SessionSummaryStore;
            }
        }

        /// <summary>
        /// Aliases SessionId; BsonIgnore keeps the driver from also reading or writing this
        /// property.
        /// </summary>
        [BsonIgnore]
        public string _id
        {
            get
            {
                return SessionId;
            }
            set
            {
                SessionId = value;
            }
        }
        public string SessionId { get; set; }
        public string UserId { get; set; }
        public string ApplicationId { get; set; }
        public string ApplicationName { get; set; }
        public DateTime StartedTime { get; set; }

        /// <summary>
        /// Stored as the enum member's name rather than its integer value.
        /// </summary>
        [BsonRepresentation(MongoDB.Bson.BsonType.String)]
        public SessionState State { get; set; }
        public string Submitter { get; set; }
        /// <summary>
        /// MinValue marks a run that has not completed; RestartSession writes it back.
        /// </summary>
        public DateTime CompletedTime { get; set; } = DateTime.MinValue;
        public bool Deleted { get; set; }
        public List<PreviousSession> PreviousSessions { get; set; } = new List<PreviousSession>();
        public List<ResourceInfo> Resources { get; set; } = new List<ResourceInfo>();
        public List<WorkflowEventInfo> WorkflowEvents { get; set; } = new List<WorkflowEventInfo>();
        public string CustomerId { get; set; }

        public string WorkflowEngineVersion { get; set; }
    }

    public enum AlertLevel
    {
        Information,
        Warning,
        Error,
    }

    /// <summary>
    /// Only Running sessions count toward the session limit in CreateSessionAsync.
    /// </summary>
    public enum SessionState
    {
        Running,
        WaitUserAction,
        Completed,
        Failed,
        Interrupted,
        WaitResources,

        SoftInterrupted
    }

    /// <summary>
    /// Carries the count and limit that were compared so callers can report both.
    /// </summary>
    public class ExceedJobLimitException : Exception
    {
        public int RunningJobCount { get; private set; }

        public int Limit { get; private set; }

        public ExceedJobLimitException(int jobRunning, int limit)
            : base(string.Format("You launched too many jobs: {0} (limit: {1}).", jobRunning, limit))
        {
            RunningJobCount = jobRunning;
            Limit = limit;
        }
    }

    /// <summary>
    /// One constructor builds a standard message from the resource name; the other uses the
    /// caller's message as given.
    /// </summary>
    public class NotEnoughCreditException : Exception
    {
        public string ResourceName { get; private set; }

        public NotEnoughCreditException(string resourceName)
            : base("You do not have enough credits for the resource " + resourceName + ".")
        {
            ResourceName = resourceName;
        }

        public NotEnoughCreditException(string resourceName, string customMessage)
            : base(customMessage)
        {
            ResourceName = resourceName;
        }
    }

    public enum ApplicationType
    {
        BatchJob,
        VDIJob
    }

    /// <summary>
    /// Base session service; its virtual members give default behaviour that subclasses can
    /// replace.
    /// </summary>
    public class SessionManager : Service, IStoreSessionSummaries
    {
        public DataStore SessionStore { get; private set; }
        public DataStore SessionSummaryStore { get; private set; }

        private readonly SessionManagerSettings _settings;
        protected ResourceManager ResourceManager { get; private set; }

        /// <summary>
        /// Used to instantiate new sessions, to load them and to filter the running count, so a
        /// subclass can set a type derived from Session.
        /// </summary>
        public Type SessionType { get; protected set; } = typeof(Session);

        private PermissionsService _permissionsService;
        /// <summary>
        /// Copied into every new session; it stays null until SetWorkflowVersion is called.
        /// </summary>
        private string _workflowVersion;

        public SessionManager(SessionManagerSettings settings)
            : base(settings)
        {
            _settings = settings;
        }

        public void SetWorkflowVersion(string version)
        {
            _workflowVersion = version;
        }

        /// <summary>
        /// These services are declared as needed before InitializeAsync runs.
        /// </summary>
        public override IEnumerable<Type> GetServicesRequired()
        {
            yield return typeof(DataStoreService);
            yield return typeof(PermissionsService);
        }

        public override async Task InitializeAsync()
        {
            await base.InitializeAsync();

            var storeService = ServiceCollection.Instance.GetService<DataStoreService>();
            SessionStore = storeService.DataStores[_settings.SessionDataStoreName];
            SessionSummaryStore = storeService.DataStores[_settings.SessionSummaryDataStoreName];
            _permissionsService = ServiceCollection.Instance.GetService<PermissionsService>();
            // Optional: when no ResourceManager is registered, CreateSessionAsync skips every
            // limit and credit check.
            ResourceManager = ServiceCollection.Instance.TryGetService<ResourceManager>();
        }

        public virtual Task<Session> CreateSessionAsync(string name, string applicationId, string applicationName,
            string userId, string submitter, Dictionary<string, object> options)
        {
            if (ResourceManager != null)
            {
                var sessionCountLimit = ResourceManager.GetLimit(userId, "SessionCount");
                if (sessionCountLimit != null)
                {
                    var searchFilter = SessionStore.CreateSearchFilter(nameof(Session._ownerId), userId,
                        nameof(Session.State), SessionState.Running, SessionType);

                    // Counts this owner's sessions of SessionType in the Running state; states
                    // such as WaitUserAction or WaitResources are not counted.
                    int runningSessionCount = (int)SessionStore.Count(searchFilter);

                    // E.g. with 3 running sessions the exception reports 3 and the limit's Value
                    // truncated to an int.
                    if (!ResourceManager.IsCreditInLimits(runningSessionCount, sessionCountLimit))
                        throw new ExceedJobLimitException(runningSessionCount, (int)sessionCountLimit.Value);
                }

                var resourceName = "DataStorage";

                // Runs whenever a ResourceManager exists, even if no session-count limit is set.
                if (ResourceManager.IsMissingCredit(userId, resourceName))
                {
                    throw new NotEnoughCreditException(resourceName, "Your stored data exceeds the allowed maximum. Please free up space by deleting jobs or files before attempting to submit a job.");
                }
            }

            // SessionType must be a Session type that can be built with a parameterless
            // constructor.
            var session = Activator.CreateInstance(SessionType) as Session;
            session._ownerId = userId;
            session.ApplicationId = applicationId;
            session.ApplicationName = applicationName;
            session.Name = name;
            session.StartedTime = DateTime.UtcNow;
            session.State = SessionState.Running;
            session.LastStateChange = DateTime.UtcNow;
            session.Submitter = submitter;
            session.WorkflowEngineVersion = _workflowVersion;

            // Only the summary is written here; the session itself is returned unsaved, and the
            // caller stores it, for example with StoreSession.
            SessionSummary.CreateFromSession(session);

            // The owner gets Execute, Read and Write on the session id, and the owner is also
            // recorded as the grantor.
            _permissionsService.AddEntry(session._id, "Session", userId, AccessType.Execute, userId);
            _permissionsService.AddEntry(session._id, "Session", userId, AccessType.Read, userId);
            _permissionsService.AddEntry(session._id, "Session", userId, AccessType.Write, userId);
            // A separate "token_"-prefixed entry grants Read to a fresh GUID, so it differs on
            // every creation.
            _permissionsService.AddEntry("token_" + session.GetId(), "Session", Guid.NewGuid().ToString(), AccessType.Read, userId);

            return Task.FromResult(session);
        }

        public void RestartSession(Session session)
        {
            // Captured before the fields below are overwritten; the last state change becomes the
            // previous run's finish time.
            var ps = new PreviousSession { StartTime = session.StartedTime, FinishTime = session.LastStateChange, Submitter = session.Submitter };

            session.StartedTime = DateTime.UtcNow;
            session.LastStateChange = DateTime.UtcNow;
            session.State = SessionState.Running;

            var sessionId = session.GetId();
            // Only the summary store is changed; the updated session object must still be saved by
            // the caller.
            SessionSummaryStore.UpdateProperty(sessionId, nameof(session.StartedTime), session.StartedTime);
            SessionSummaryStore.UpdateProperty(sessionId, nameof(SessionSummary.CompletedTime), DateTime.MinValue);
            SessionSummaryStore.PushToPropertyList(sessionId, nameof(SessionSummary.PreviousSessions), ps);
            SessionSummaryStore.UpdateProperty(sessionId, nameof(session.State), session.State);
        }

        public virtual void UpdateStorageReferenceInputs(Dictionary<string, object> inputValues) { }

        /// <summary>
        /// The summary is flagged Deleted, not removed, and its history stays. Failures in either
        /// store step are ignored so that permission removal still runs.
        /// </summary>
        public virtual Task DeleteSessionAsync(Session session)
        {
            try
            {
                SessionSummaryStore.UpdateProperty(session.GetId(), nameof(SessionSummary.Deleted), true);
            }
            catch { }
            try
            {
                SessionStore.DeleteObject(session._id);
            }
            catch { }

            _permissionsService.DeleteResource(session._id);

            return Task.FromResult(0);
        }

        public virtual Session GetSessionById(string sessionId)
        {
            // Returns null when no object is found or it does not convert to Session.
            return SessionStore.GetObjectById(sessionId, SessionType) as Session;
        }

        public T GetSessionById<T>(string sessionId) where T : Session
        {
            return GetSessionById(sessionId) as T;
        }

        /// <summary>
        /// Unlike GetSessionById, this throws NotFoundSessionException instead of returning null.
        /// </summary>
        public Session TryGetSessionById(string sessionId)
        {
            Session session = GetSessionById(sessionId);
            if (session == null)
            {
                throw new NotFoundSessionException(sessionId);
            }

            return session;
        }

        public T TryGetSessionById<T>(string sessionId) where T : Session
        {
            // Returns null if the stored session is not of type T.
            return TryGetSessionById(sessionId) as T;
        }

        /// <summary>
        /// Returns null for an unknown id. A blank name leaves the name unchanged, and only
        /// application changes are copied to the summary.
        /// </summary>
        public virtual Session ModifySession(string sessionId, string name, Application application, Dictionary<string, object> options)
        {
            var session = GetSessionById(sessionId);

            if (session == null)
            {
                Monitor.InstancePublishGlobalMessageAsync("Debug", "Failed to update session, session '" + sessionId + "' not found.");
                return null;
            }

            if (!String.IsNullOrWhiteSpace(name))
            {
                session.Name = name;
            }

            if (application != null)
            {
                session.ApplicationId = application._id;
                session.ApplicationName = application.Name;
                SessionSummary.UpdateProperty(session.GetId(), s => s.ApplicationId, session.ApplicationId);
                SessionSummary.UpdateProperty(session.GetId(), s => s.ApplicationName, session.ApplicationName);
            }

            // Writes the whole session object, whichever fields changed.
            UpdateSession(session);

            return session;
        }

        public virtual void UpdateSession(Session session)
        {
            SessionStore.UpdateObject(session._id, session);
        }

        /// <summary>
        /// StoreObject is used for a new session, UpdateObject for an existing one.
        /// </summary>
        public virtual void StoreSession(Session session)
        {
            SessionStore.StoreObject(session._id, session);
        }

        /// <summary>
        /// E.g. a session with id "abc" gives "session-abc".
        /// </summary>
        public virtual string GetStorageId(Session session)
        {
            return "session-" + session._id;
        }

        /// <summary>
        /// Base defaults: no data store, no cleanup, stopping reported as successful, and no
        /// report; subclasses override these.
        /// </summary>
        public virtual DataStore CreateDataStore(Session session, string name)
        {
            return null;
        }

        public virtual async Task CleanResourcesAsync(Session session) { }

        public virtual bool ForceStop(Session session)
        {
            return true;
        }

        public virtual async Task<byte[]> GetSessionReport(Session session)
        {
            return null;
        }
    }

    /// <summary>
    /// Type and ServiceType both name SessionManager; both store names must be set for
    /// InitializeAsync to find the stores.
    /// </summary>
    public class SessionManagerSettings : ServiceSettings
    {
        public SessionManagerSettings()
        {
            Type = TypeExtensions.GetTypeAndAssemblyName(typeof(SessionManager));
            ServiceType = TypeExtensions.GetTypeAndAssemblyName(typeof(SessionManager));
        }

        public string SessionDataStoreName { get; set; }
        public string SessionSummaryDataStoreName { get; set; }
    }
}
