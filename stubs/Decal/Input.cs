// Stand-in for Decal's input timers. They fire from the host's loop (Game.Loop), which stands
// for the game's message loop. Not Decal itself; see the README.
using System.Collections.Generic;

namespace Decal.Interop.Input {
	public delegate void TimeoutEventHandler(Timer source);

	public interface Timer {
		void Start(int interval);
		void Stop();
	}

	public class TimerClass : Timer {
		static List<TimerClass> running = new List<TimerClass>();

		public event TimeoutEventHandler Timeout;

		/// <summary>
		/// Runs the timer; the host's loop stands for each interval.
		/// </summary>
		public void Start(int interval) {
			if (!running.Contains(this))
				running.Add(this);
		}

		public void Stop() {
			running.Remove(this);
		}

		/// <summary>
		/// Raises Timeout once on each running timer.
		/// </summary>
		internal static void FireRunning() {
			foreach (TimerClass timer in running.ToArray()) {
				if (timer.Timeout != null)
					timer.Timeout(timer);
			}
		}
	}
}
