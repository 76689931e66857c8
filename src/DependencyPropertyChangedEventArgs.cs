/*
 * Immutable event data carrying a property's old and new values; only this assembly can create it,
 * and Property may be null because BoundValue passes none.
 */
using System;

namespace GalveTor
{
    public class DependencyPropertyChangedEventArgs: EventArgs
    {
        public object NewValue { get; private set; }
        public object OldValue { get; private set; }
        public SimpleDependencyProperty Property { get; private set; }

        internal DependencyPropertyChangedEventArgs(object oldValue, object newValue, SimpleDependencyProperty property)
            : base()
        {
            this.NewValue = newValue;
            this.OldValue = oldValue;
            this.Property = property;
        }
    }
}
