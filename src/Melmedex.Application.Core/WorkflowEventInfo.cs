/*
 * Records one workflow event. The message-taking constructor copies the block fields, the parent
 * workflow id, the event or state, and the message's own timestamp, which replaces the
 * construction-time default.
 */
using System;

using Melmedex.Workflows.Core.Runtime;

namespace Melmedex.Application.Core
{
    public class WorkflowEventInfo
    {
        public DateTime DateTime { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// A null msg throws NullReferenceException on the first property read.
        /// </summary>
        public WorkflowEventInfo(WorkflowMessage msg)
        {
            DateTime = msg.DateTime;
            BlockId = msg.BlockId;
            BlockName = msg.BlockName;
            BlockType = msg.BlockType;
            ParentWorkflowId = msg.ParentWorkflowId;
            EventOrState = msg.EventOrState;
        }

        public  WorkflowEventInfo()
        {

        }
        public string BlockId { get; set; }
        public string BlockName { get; set; }
        public string BlockType { get; set; }
        public string ParentWorkflowId { get; set; }
        public string EventOrState { get; set; }
    }
}
