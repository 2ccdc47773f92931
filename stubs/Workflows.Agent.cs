// Stand-in for Melmedex.Workflows.Agent, the maker's agents (not served by any registry).
// The agents report the end of a task through ReportTaskCompleted, which raises TaskCompleted.
using System;
using Melmedex.Tools.Common;

namespace Melmedex.Workflows.Agent
{
    public enum AgentTaskState
    {
        Completed,
        Interrupted,
        Failed
    }

    public class TaskEventArgs : EventArgs
    {
        public string SessionId { get; set; }
        public string TaskId { get; set; }
        public AgentTaskState State { get; set; }
        public string Message { get; set; }
    }

    public class ProgressInfo
    {
    }

    public class AgentManagerService : Service
    {
        public AgentManagerService(ServiceSettings settings) : base(settings)
        {
        }

        public event Action<AgentManagerService, TaskEventArgs> TaskCompleted;

        // For the agents: reports the end of a task.
        public void ReportTaskCompleted(TaskEventArgs args)
        {
            TaskCompleted?.Invoke(this, args);
        }
    }
}
