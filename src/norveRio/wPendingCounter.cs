/*
 * Counts pending operations in the low 31 bits of one int whose high bit is a lock flag, updating
 * it through compare-exchange loops. Once locked, increase refuses new work while decrements still
 * go through, and waitZeroCount blocks until the count reaches zero. The wait event is created
 * lazily: _zeroEventState moves from 0 to 1 while one thread creates it, to 2 once it is ready,
 * and to 3 while a waiter may be blocked, which tells a decrement reaching zero to set the event.
 */
using System.Threading;

namespace norveRio {
	public class wPendingCounter: System.IDisposable {
		//isLocked bit
		private const int W_PENDING_COUNTER_COUNT = 0x7FFFFFFF;
		private const int W_PENDING_COUNTER_IS_LOCKED = unchecked((int)0x80000000);

		private volatile int _count;
		private ManualResetEvent _zeroEvent;
		//0:null, 1:lockingForNew, 2:locked, 3:waiting
		private volatile int _zeroEventState;

		public wPendingCounter(int initialCount = 0) {
			this._count = initialCount;
		}

		public void Dispose() {
			while(_zeroEventState==1) { Thread.Sleep(1); }
			if(_zeroEventState>=2) { _zeroEvent.Dispose(); }
		}

		//---------------------------
		// count
		//---------------------------

		//allows it if is not locked
		public bool increase(int count = 1) {
			int currentCount, setCount;
			do {
				currentCount = _count;
				// Fails once locked; the loop retries whenever another thread changed _count
				// between the read and the exchange.
				if((currentCount&W_PENDING_COUNTER_IS_LOCKED)!=0) { return false; }
				setCount = currentCount+count;
			} while(Interlocked.CompareExchange(ref _count, setCount, currentCount)!=currentCount);
			return true;
		}

		public int decrease(int count = 1) {
			// The mask drops the lock bit, so the return value is the bare count.
			var newCount = Interlocked.Add(ref _count, -count)&W_PENDING_COUNTER_COUNT;
			if(_zeroEventState==3&&newCount==0) {
				_zeroEventState = 2;
				_zeroEvent.Set();
			}
			return newCount;
		}

		public bool decreaseAndIsLockedAndZero(int count = 1) {
			var newCount = Interlocked.Add(ref _count, -count);
			if(_zeroEventState==3&&(newCount&W_PENDING_COUNTER_COUNT)==0) {
				_zeroEventState = 2;
				_zeroEvent.Set();
			}
			// True only when the lock bit is set and the count is zero: locked with count 1,
			// decreasing by 1 leaves exactly the lock bit.
			return newCount==W_PENDING_COUNTER_IS_LOCKED;
		}

		//locked, can be before or after
		public int decreaseLock(int count = 1) {
			int currentCount, setCount;
			do {
				currentCount = _count;
				// Sets the lock bit whether or not it was already set, so the lock may come before
				// or after this call.
				setCount = (W_PENDING_COUNTER_IS_LOCKED|(currentCount-count));
			} while(Interlocked.CompareExchange(ref _count, setCount, currentCount)!=currentCount);
			var newCount = (currentCount-count)&W_PENDING_COUNTER_COUNT;
			if(_zeroEventState==3&&newCount==0) {
				_zeroEventState = 2;
				_zeroEvent.Set();
			}
			return newCount;
		}

		public int getCount() {
			return _count&W_PENDING_COUNTER_COUNT;
		}

		public bool hasPendings() {
			return getCount()!=0;
		}

		//---------------------------
		// isLocked
		//---------------------------

		public bool isLocked() {
			return (_count&W_PENDING_COUNTER_IS_LOCKED)!=0;
		}

		//for initializing purposes
		public bool isLockedAndZero() {
			return (_count==W_PENDING_COUNTER_IS_LOCKED);
		}

		//returns true if is zero
		private bool lockAndIsZero() {
			int currentCount;
			do {
				currentCount = _count;
			} while(Interlocked.CompareExchange(ref _count, (W_PENDING_COUNTER_IS_LOCKED|currentCount), currentCount)!=currentCount);
			return (currentCount&W_PENDING_COUNTER_COUNT)==0;
		}

		public void lockIncrement() {
			int currentCount;
			do {
				currentCount = _count;
			} while(Interlocked.CompareExchange(ref _count, (W_PENDING_COUNTER_IS_LOCKED|currentCount), currentCount)!=currentCount);
		}

		public void unLockIncrement() {
			int currentCount;
			do {
				currentCount = _count;
			} while(Interlocked.CompareExchange(ref _count, (W_PENDING_COUNTER_COUNT&currentCount), currentCount)!=currentCount);
		}

		public void waitZeroCount(bool lockIncrement) {
			if(lockIncrement) { this.lockIncrement(); }
			if(getCount()<=0) { return; }

			//instantiate event
			if(_zeroEventState<2) {
				// Only the thread winning the 0-to-1 exchange creates the event; the others sleep
				// until the state reaches 2.
				if(Interlocked.CompareExchange(ref _zeroEventState, 1, 0)==0) {
					_zeroEvent = new ManualResetEvent(false);
					_zeroEventState = 2;
				}
				while(_zeroEventState<2) { Thread.Sleep(1); }
			}

			while(true) {
				// The count is rechecked after setting state 3, so a decrement reaching zero in
				// between is either seen here or sets the event.
				_zeroEventState = 3; //mark eventset might be called
				if(getCount()<=0) { break; }
				_zeroEvent.WaitOne();
				_zeroEvent.Reset();
			}
		}
	}
}
