/*
 * Application exception type whose three constructors pass nothing, a message, or a message and an
 * inner exception straight to System.Exception.
 */
using System;

namespace SeldeTor
{
    public class AppException : Exception
    {
        public AppException() : base()
        {
        }
        public AppException(string message) : base(message)
        {
        }
        public AppException(string message, Exception exception) : base(message, exception)
        {
        }
    }
}
