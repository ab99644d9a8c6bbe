using System;
using System.Collections;

namespace USBHIDDRIVER.List
{
    /// <summary>
    /// An ArrayList with changed events
    /// </summary>
    public class ListWithEvent : System.Collections.ArrayList
    {
        /// <summary>
        /// Subscribers are added and removed without a lock. Each attempt retries until
        /// CompareExchange finds _changed unchanged, so concurrent subscriptions do not overwrite
        /// each other.
        /// </summary>
        private EventHandler _changed;

        /// <summary>
        /// Event hander to the OnChanged event.
        /// </summary>
        public event EventHandler Changed
        {
            add
            {
                EventHandler original, updated, current;

                do
                {
                    original = _changed;
                    updated = (EventHandler)Delegate.Combine(original, value);
                    current = System.Threading.Interlocked.CompareExchange(ref _changed, updated, original);
                } while (current != original);

            }

            remove
            {
                EventHandler original, updated, current;

                do
                {
                    original = _changed;
                    updated = (EventHandler)Delegate.Remove(original, value);
                    current = System.Threading.Interlocked.CompareExchange(ref _changed, updated, original);
                } while (current != original);
            }
        }

        /// <summary>
        /// Called when the items in the ArrayList has changed.
        /// </summary>
        /// <param name="e">EventArgs.Empty</param>
        protected virtual void OnChanged(EventArgs e)
        {
            // Only Add is overridden here, so Insert, Remove and Clear raise nothing.
            _changed?.Invoke(this, e);
        }

        /// <summary>
        /// Add's an item to the ArrayList, and raises the OnChanged event.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public override int Add(object value)
        {
            // The event is raised after the item is stored, so handlers already see it in the
            // list.
            int index = base.Add(value);
            OnChanged(EventArgs.Empty);
            return index;
        }
    }
}
