/*
 * Carries the value before and after a change, fixed at construction. AutoSizingLabel raises
 * HeightChanged with it, holding the old and new heights in pixels.
 */
using System;
using System.Diagnostics;

namespace DistributionPortal
{
    public class ChangedEventArgs<T> : EventArgs
    {
        private T newValue;
        private T oldValue;

        [DebuggerStepThrough]
        public ChangedEventArgs(T oldValue, T newValue)
        {
            this.newValue = newValue;
            this.oldValue = oldValue;
        }

        public T NewValue
        {
            [DebuggerStepThrough]
            get { return newValue; }
        }

        public T OldValue
        {
            [DebuggerStepThrough]
            get { return oldValue; }
        }
    }
}
