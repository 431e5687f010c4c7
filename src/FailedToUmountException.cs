/*
 * Distinct Exception subclass for unmount failures whose constructors forward message and inner
 * exception unchanged.
 */
using System;

namespace utilities
{
    public class FailedToUmountException : Exception
    {
        public FailedToUmountException() { }
        public FailedToUmountException(string message) : base(message){}
        public FailedToUmountException(string message, Exception inner) : base(message, inner){}
    }
}
