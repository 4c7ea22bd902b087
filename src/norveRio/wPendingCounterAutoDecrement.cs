/*
 * Releases one pending slot on Dispose, so a using block decrements the counter unless cancel
 * detached it first.
 */
using System;

namespace norveRio {
	public class wPendingCounterAutoDecrement: IDisposable {
		public wPendingCounter pendingCounter;

		public wPendingCounterAutoDecrement(wPendingCounter pendingCounter) {
			this.pendingCounter = pendingCounter;
		}

		public void Dispose() {
			pendingCounter?.decrease(1);
		}

		public void cancel() {
			pendingCounter = null;
		}
	}
}
