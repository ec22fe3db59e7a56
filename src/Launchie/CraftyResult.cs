/*
 * Carries an outcome code and an optional exception; Code starts as UNKNOWN, and several constant
 * names share the values 0 and 1.
 */
using System;
using UnityEngine;

using Launchie.Exceptions;
using UnityEngine.Events;

namespace Launchie
{
	public class CraftyResult
	{
		public const int 
		UNKNOWN = -2,
		ERROR = -1,
		NO = 0,
		YES = 1,
		OK = 1,
		CHECK_NO_PATCH = 0,
		CHECK_PATCH_EXISTS = 1;


		public Exception Exception;
		public int Code = UNKNOWN;

		public CraftyResult() {}

		public CraftyResult(int code)
		{
			Code = code;
		}
	}
}
