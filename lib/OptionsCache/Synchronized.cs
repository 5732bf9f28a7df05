/*
 * Keeps one value, an empty flag and an error behind a single lock; each property locks on its
 * own, so reading two properties is not one atomic step.
 */
using AnalyzerInterface;

namespace OptionsCache
{
    /// <summary>A thread-safe value: empty until set, and may carry an error instead.</summary>
    public class Synchronized<T> : ISynchronized<T>
    {
        private readonly object _lock = new object();
        private T _value;
        private bool _empty = true;
        private object _error;

        public T Value
        {
            get { lock (_lock) return _value; }
            set { lock (_lock) { _value = value; _empty = false; _error = null; } }
        }

        public bool Empty
        {
            get { lock (_lock) return _empty; }
            // Setting true also resets the value to default; setting false keeps whatever value is
            // stored.
            set { lock (_lock) { _empty = value; if (value) _value = default(T); } }
        }

        public object Error
        {
            get { lock (_lock) return _error; }
            set { lock (_lock) _error = value; }
        }

        public object ValueAsObject
        {
            // Null while empty, even when T is a value type.
            get { lock (_lock) return _empty ? null : (object)_value; }
        }
    }
}
