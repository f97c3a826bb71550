/*
 * Measures wall-clock time as a sum over running intervals. Stop adds the time since the last
 * Start to elapsed, and Start begins a new interval.
 */
using System;

namespace Telreria
{
	public class StopWatch
    {
		public static bool WriteToDebug = true;

		private DateTime start = DateTime.Now;
		private TimeSpan elapsed = TimeSpan.Zero;
		private enum State : int { stopped, running };
		private State state = State.running;

		public StopWatch(bool started = true)
        {
			if(started)
            {
				Start();
            }
			else
            {
				state = State.stopped;
			}
        }

		public void Start()
        {
			start = DateTime.Now;
			state = State.running;
        }

		public void Stop()
        {
			if(state == State.running)
            {
				elapsed += DateTime.Now - start;
			}
			state = State.stopped;
        }

		public void Reset()
        {
			elapsed = TimeSpan.Zero;
			start = DateTime.Now;
		}

		public double TotalMS
        {
			get
            {
				// Folds the current interval into elapsed and starts a new one, so the reading
				// includes time that is still running.
				if(state == State.running)
                {
					Stop();
					Start();
                }
				return elapsed.TotalMilliseconds;
            }
        }

		public void DebugWrite(string msg)
        {
			// Clears the total and restarts the current interval without changing the running
			// state.
			Reset();
        }
    }
}
