// Stand-in for Melmedex.Monitoring.Core (and .Destinations, .Messages), the maker's monitor (not served
// by any registry). Threads and their messages are kept in memory, readable by the host.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Melmedex.Monitoring.Core.Destinations;
using Melmedex.Tools.Common;

namespace Melmedex.Monitoring.Core
{
    public class ThreadReference
    {
        public string ThreadId { get; set; }
    }

    public class DebugMessage
    {
        public string Message { get; set; }
    }

    public class AnalyticsMessage
    {
    }

    public class Monitor : Service
    {
        public Monitor(ServiceSettings settings) : base(settings)
        {
        }

        // The monitor of the running services, null where none runs.
        public static Monitor Instance => ServiceCollection.Instance?.TryGetService<Monitor>();

        public Dictionary<string, MessageThread> Threads { get; } = new Dictionary<string, MessageThread>();
        public Dictionary<string, List<object>> Messages { get; } = new Dictionary<string, List<object>>();
        public List<string> GlobalMessages { get; } = new List<string>();

        public static Task<ThreadReference> InstanceCreateThreadAsync(MessageThread thread)
        {
            var monitor = Instance;
            if (monitor == null)
                return Task.FromResult<ThreadReference>(null);

            lock (monitor.Threads)
            {
                monitor.Threads[thread._id] = thread;
                monitor.Messages[thread._id] = new List<object>();
            }
            return Task.FromResult(new ThreadReference() { ThreadId = thread._id });
        }

        public static Task InstancePublishMessageAsync(ThreadReference reference, object message)
        {
            return Instance?.PublishMessageAsync(reference, message) ?? Task.CompletedTask;
        }

        public static Task InstancePublishGlobalMessageAsync(string category, string text)
        {
            var monitor = Instance;
            if (monitor != null)
            {
                lock (monitor.Threads)
                {
                    monitor.GlobalMessages.Add($"{category}: {text}");
                }
            }
            return Task.CompletedTask;
        }

        public Task PublishMessageAsync(ThreadReference reference, object message)
        {
            lock (Threads)
            {
                if (reference != null && Messages.TryGetValue(reference.ThreadId, out var messages))
                    messages.Add(message);
            }
            return Task.CompletedTask;
        }

        public Task LogMainMessageAsync(ThreadReference reference, string text, bool notify)
        {
            return PublishMessageAsync(reference, text);
        }

        public Task DeleteAllThreadsAsync(string sessionId)
        {
            lock (Threads)
            {
                foreach (var thread in Threads.Values.Where(t => t.Session == sessionId).ToList())
                {
                    Threads.Remove(thread._id);
                    Messages.Remove(thread._id);
                }
            }
            return Task.CompletedTask;
        }
    }
}

namespace Melmedex.Monitoring.Core.Destinations
{
    public enum ThreadCategory
    {
        DebugData
    }

    public class MessageThread
    {
        public string _id { get; set; }
        public string _ownerId { get; set; }
        public ThreadCategory Category { get; set; }
        public string Description { get; set; }
        public bool Complete { get; set; }
        public string MessageType { get; set; }
        public string Name { get; set; }
        public string ParentMessageThreadId { get; set; }
        public string Session { get; set; }
        public bool Updatable { get; set; }
    }
}

namespace Melmedex.Monitoring.Core.Messages
{
    public static class MonitorMessages
    {
        public static Task LogDebugMessageAsync(this Monitor monitor, ThreadReference reference, string text)
        {
            return monitor.PublishMessageAsync(reference, new DebugMessage() { Message = text });
        }
    }
}
