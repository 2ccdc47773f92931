/*
 * Alert payload published under the fixed topic name "AlertEvent". It carries a full message, a
 * short message and a level that defaults to Warning.
 */
using Melmedex.Workflows.Core.Runtime;

namespace Melmedex.Application.Core
{
    public class AlertEventData : TopicEventData
    {
        public const string AlertEventName = "AlertEvent";
        public override string TopicName { get { return AlertEventName; }}

        public string Message { get; set; }
        public string ShortMessage { get; set; }

        public AlertLevel AlertLevel { get; set; } = AlertLevel.Warning;
    }
}
