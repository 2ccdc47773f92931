/*
 * Record of a past session's start time, finish time and submitter.
 */
using System;

namespace Melmedex.Application.Core
{
    public class PreviousSession
    {
        public DateTime StartTime;
        public DateTime FinishTime;
        public string Submitter;
    }
}
