/*
 * Session extension that logs a debug message on the session's debug thread through the global
 * monitor, returning an already completed task when no monitor exists.
 */
using Melmedex.Monitoring.Core;
using Melmedex.Monitoring.Core.Messages;
using System.Threading.Tasks;

namespace Melmedex.Application.Core
{
    public static class MonitoringSessionHelpers
    {
        public static Task LogDebugMessageAsync(this Session session, string message)
        {
            if (Monitor.Instance == null)
                return Task.FromResult(0);
            return Monitor.Instance.LogDebugMessageAsync(session.DebugThread, message);
        }
    }
}
