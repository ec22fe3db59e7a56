/*
 * Exception whose fixed message reports that the installed Java runtime is older than 1.7.
 */
using System;

namespace Launchie.Exceptions
{
	public class InsufficientJavaVersionException : Exception
	{
		public override string Message { get { return "ERROR! Insufficient Java JRE version. Required 1.7 or higher. Please install it from http://www.oracle.com."; } }
		public InsufficientJavaVersionException() {}
	}
}
