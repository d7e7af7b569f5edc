using System.Threading;

/// <summary>Represents a counter for usage of a reentrant block.</summary>
public class BusyCounter {
    private int value;
    /// <summary>Gets the current counter value.</summary>
    public override string ToString() {
        return value.ToString();
    }
    /// <summary>Starts executing code within a reentrant block.</summary>
    /// <returns>An object having <see cref="BusyCounter.BusyScope.IsFirst" /> field to test whether it's the entry or a reentrancy, and which must be disposed after leaving the reentrant block.</returns>
    public BusyScope Enter() {
        return new BusyScope(this);
    }
    /// <summary>Gets whether the code is currently executing inside a reentrant block.</summary>
    public bool IsActive {
        get {
            return value != 0;
        }
    }
    /// <summary>Represents execution within a reentrant block.</summary>
    public class BusyScope : System.IDisposable {
        private BusyCounter counter;
        /// <summary>Gets whether this is not a reentrancy.</summary>
        public readonly bool IsFirst;
        public BusyScope(BusyCounter counter) {
            this.counter = counter;
            IsFirst = Interlocked.Increment(ref this.counter.value) == 1;
        }
        /// <summary>Stops executing within a reentrant block.</summary>
        public void Dispose() {
            Interlocked.Decrement(ref counter.value);
        }
    }
}
