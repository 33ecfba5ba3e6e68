/*
 * Retries an action with a fixed pause after each failed attempt, and raises event handlers only
 * when one is attached.
 */
using System;
using System.Threading;

namespace NORSAVAN.Common 
{
	public static class ActionsHelper
	{
		public static bool TryExecuteManyTimesWithTimeoutOrThrow(this Action action, int numTimes, TimeSpan timeout,
			bool throwException)
		{
			Exception exc = null;
			for (int i = 0; i < numTimes; i++)
			{
				try
				{
					action();
					return true;
				}
				catch (ThreadAbortException)
				{
					// An abort is passed on at once and is never retried.
					throw;
				}
				catch (Exception e)
				{
					exc = e;
				}
				if (exc != null)
				{
					// The pause also follows the last failed attempt, so three failures with a 300
					// ms pause take about 900 ms.
					Thread.Sleep(timeout);
				}
			}
			if (throwException)
			{
				throw exc;
			}
			return false;
		}


		public static void Raise(this EventHandler eventHandler, object sender)
		{
			if (eventHandler != null)
				eventHandler(sender, EventArgs.Empty);
		}
		public static void Raise<TEventArgs>(this EventHandler<TEventArgs> eventHandler, object sender, TEventArgs eventArgs)
		{
			if (eventHandler != null)
				eventHandler(sender, eventArgs);
		}
	}
}
