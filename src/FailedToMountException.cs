/*
 * Distinct Exception subclass for mount failures whose constructors forward message and inner
 * exception unchanged.
 */
using System;

namespace utilities
{
    public class FailedToMountException : Exception
    {
        public FailedToMountException() { }
        public FailedToMountException(string message) : base(message){}
        public FailedToMountException(string message, Exception inner) : base(message, inner){}
    }
}
