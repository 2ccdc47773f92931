/*
 * Exception for an unknown session id, which is kept in SessionId and embedded in the message.
 */
using System;

namespace Melmedex.Application.Core
{
    public class NotFoundSessionException : Exception
    {
        public string SessionId { get; set; }

        public NotFoundSessionException(string sessionId)
            : base("Can't find session " + sessionId + ".")
        {
            SessionId = sessionId;
        }
    }
}
