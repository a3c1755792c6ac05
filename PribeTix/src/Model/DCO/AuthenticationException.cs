/*
 * Exception type for authentication failures, with constructors for no message, a message, or a
 * message with an inner exception.
 */
using System;

namespace PribeTix.Model.DCO
{
    public class AuthenticationException : Exception
    {
        public AuthenticationException()
        {
        }

        public AuthenticationException(string message)
            : base(message)
        {
        }

        public AuthenticationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
