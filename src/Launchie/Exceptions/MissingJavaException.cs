/*
 * Exception whose fixed message reports that no Java runtime is installed.
 */
using System;

namespace Launchie.Exceptions
{
    public class MissingJavaException : Exception
    {
        public override string Message { get { return "ERROR! Missing Java JRE. Required 1.7 or higher. Please install it from http://www.oracle.com."; } }
        public MissingJavaException() { }
    }
}
