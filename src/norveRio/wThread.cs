/*
 * Runs a subclass's work on a named background thread: begin once, run repeatedly until it returns
 * false or stop is called, then end, which runs even when begin fails.
 */
namespace norveRio {
	using System.Threading;

	public abstract class wThread {
		private Thread thread;
		private readonly AutoResetEvent wakeEvent = new AutoResetEvent(false);
		private volatile bool stopRequested;

		public void start(string name) {
			this.stopRequested = false;
			this.thread = new Thread(() => {
				if (begin()) {
					while (!this.stopRequested && run()) {
					}
				}
				end();
			}) {Name = name, IsBackground = true};
			this.thread.Start();
		}

		public void stop(bool wait) {
			this.stopRequested = true;
			// Wakes a run blocked in waitEvent, so the loop exits without waiting out its timeout.
			this.wakeEvent.Set();
			if (wait) {
				this.thread?.Join();
			}
		}

		protected virtual bool begin() {
			return true;
		}

		protected virtual bool run() {
			// Returning false by default ends the loop after one pass.
			return false;
		}

		protected virtual void end() {
		}

		// Waits up to waitMaximumMillisecond or until stop is called; immediate returns at once
		// when a stop has already been requested.
		protected bool waitEvent(bool immediate, int waitMaximumMillisecond) {
			if (immediate && this.stopRequested) {
				return false;
			}
			this.wakeEvent.WaitOne(waitMaximumMillisecond);
			return !this.stopRequested;
		}
	}
}
