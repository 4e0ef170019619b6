/*
 * Declares two exception types, one for email failures and one for recipient failures; each
 * derives directly from Exception, adds no state, and passes message and inner exception to the
 * base.
 */
using System;

namespace AR_TaskHandler
{
    class EmailFailureException : Exception
    {
        public EmailFailureException() { }
        public EmailFailureException(string message)
            : base(message) { }
        public EmailFailureException(string message, Exception inner) 
            : base (message, inner) { }
    }

    class EmailRecipientFailureException : Exception
    {
        public EmailRecipientFailureException() { }
        public EmailRecipientFailureException(string message)
            : base(message) { }
        public EmailRecipientFailureException(string message, Exception inner) 
            : base (message, inner) { }
    }

}
