/*
 * Two exception types: one raised when a call arrives before initialization, one carrying the
 * reason a setup was rejected.
 */
using System;

namespace Xamarin.InsightsCore
{
	class InsightsIsNotInitialized : Exception
	{
	}

	class InvalidInitialization : Exception
	{
		public InvalidInitialization (string message) : base (message)
		{
		}
	}
}
