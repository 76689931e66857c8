/*
 * Keeps one BoundValue per dependency property for each instance, stored in a concurrent
 * dictionary keyed by the property. The constructor fills this dictionary from the property list
 * of the runtime type. GetValue, SetValue, SetBinding and ClearBinding all fetch entries through
 * DoubleCheckLockInitLocalProps, which adds an entry on first use for a property owned by this
 * type or a base type. Each BoundValue is wired to depPropChanged and depPropCoerce, which pass
 * changes and coercion on to the property's own callbacks and then raise PropertyChanged. Dispose
 * clears subscribers, bindings and values, and static stopwatches add up setup timings across all
 * instances.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;

namespace GalveTor {
    #region IBoundValue

    /// <summary>
    /// Non-generic view of a bound value, so the change and coerce handlers can reach its property
    /// metadata without knowing T.
    /// </summary>
    public interface IBoundValue : INotifyPropertyChanged, IDisposable {
        SimpleDependencyProperty PropertyInfo { get; }
    }

    public interface IBoundValue<T> : IBoundValue {
        T Value { get; set; }
    }

    #endregion IBoundValue

    #region SimpleDependencyProperty

    public delegate void PropertyChangedCallback(SimpleDependencyObject d, DependencyPropertyChangedEventArgs e);

    public delegate object CoerceValueCallback(SimpleDependencyObject d, object baseValue);

    /// <summary>
    /// Internal callbacks receive the BoundValue rather than the owner; SimpleDependencyObject
    /// turns them into the public callbacks with itself as the object argument.
    /// </summary>
    internal delegate void InternalPropertyChangedCallback(IBoundValue d, DependencyPropertyChangedEventArgs e);
    internal delegate object InternalPropertyCoerceCallback(IBoundValue d, object newVal);

    #endregion SimpleDependencyProperty

    public delegate void BoundValueChangedHandler(object sender, EventArgs e);
    public delegate void BoundValueChangingHandler(object sender, EventArgs e);

    public class SimpleDependencyObject : INotifyPropertyChanged, IDisposable {

        #region Properties

        /// <summary>
        /// Filled in the constructor from the type's property list, and extended lazily for
        /// assignable properties that were not in that list.
        /// </summary>
        private ConcurrentDictionary<SimpleDependencyProperty, BoundValue<object>> _localDepenedencyProps = default(ConcurrentDictionary<SimpleDependencyProperty, BoundValue<object>>);

        #endregion Properties

        #region DiagnosticProperties

        /// <summary>
        /// Static, so each stopwatch keeps adding elapsed time across every instance constructed,
        /// on any thread.
        /// </summary>
        public static Stopwatch getDepPropsTimer = new Stopwatch();
        public static Stopwatch boundValueTimer = new Stopwatch();
        public static Stopwatch addTimer = new Stopwatch();
        public static Stopwatch assignTimer = new Stopwatch();

        #endregion DiagnosticProperties

        private readonly object initLocker = new object();

        public SimpleDependencyObject() {
            assignTimer.Start();
            _localDepenedencyProps = SetLocalDepProps();
            assignTimer.Stop();
        }

        /// <summary>
        /// Returns the existing or newly added BoundValue for prop, so every caller of one instance
        /// shares the same value and binding state.
        /// </summary>
        private BoundValue<object> DoubleCheckLockInitLocalProps(SimpleDependencyProperty prop) {
            BoundValue<object> value;
            if (_localDepenedencyProps == null) { //first lockcheck
                lock (initLocker) {
                    if (_localDepenedencyProps == null) { //second lock under lock check
                        _localDepenedencyProps = SetLocalDepProps();
                    }
                }
            }
            if (!_localDepenedencyProps.TryGetValue(prop, out value)) {
                // IsAssignableFrom(GetType()) accepts properties owned by this class, any base
                // class or an implemented interface; a property owned by an unrelated class throws
                // ArgumentException.
                if (prop.OwnerType.IsAssignableFrom(GetType())) {
                    lock (initLocker) {
                        // This is checked again under the lock because another thread may have
                        // added the same property after TryGetValue, and its value must be kept.
                        if (!_localDepenedencyProps.ContainsKey(prop)) {
                            value = new BoundValue<object>(prop, depPropChanged, depPropCoerce);
                            _localDepenedencyProps.TryAdd(prop, value);
                        } else {
                            value = _localDepenedencyProps[prop];
                        }
                    }
                } else {
                    throw (new ArgumentException(prop.OwnerType.ToString() + " is not assignable for this type " + GetType().ToString(), "prop"));
                }
            }
            return value;
        }

        /// <summary>
        /// Builds a separate dictionary and returns it, so the field only changes when the caller
        /// assigns the result.
        /// </summary>
        private ConcurrentDictionary<SimpleDependencyProperty, BoundValue<object>> SetLocalDepProps() {
            lock (initLocker) {
                var newDepProps = new ConcurrentDictionary<SimpleDependencyProperty, BoundValue<object>>();
                getDepPropsTimer.Start();
                List<SimpleDependencyProperty> propList = SimpleDependencyProperty.GetPropertyList(GetType());
                getDepPropsTimer.Stop();
                foreach (SimpleDependencyProperty sdp in propList) {
                    boundValueTimer.Start();
                    var boundValue = new BoundValue<object>(sdp, depPropChanged, depPropCoerce);
                    boundValueTimer.Stop();
                    addTimer.Start();
                    newDepProps.TryAdd(sdp, boundValue);
                    addTimer.Stop();
                }
                return newDepProps;
            }
        }

        /// <summary>
        /// Order is fixed: the OnPropertyChanging hook, then the property's registered callback
        /// with new arguments carrying the property, then PropertyChanged; a null obj or
        /// PropertyInfo skips all three.
        /// </summary>
        private void depPropChanged(IBoundValue obj,
            DependencyPropertyChangedEventArgs e) {
            if (obj != null && obj.PropertyInfo != null) {
                OnPropertyChanging(obj.PropertyInfo.Name);
                if (obj.PropertyInfo.PropChangedCallback != null) {
                    obj.PropertyInfo.PropChangedCallback(
                        this,
                        new DependencyPropertyChangedEventArgs(e.OldValue, e.NewValue, obj.PropertyInfo));
                }
                OnPropertyChanged(obj.PropertyInfo.Name);
            }
        }

        /// <summary>
        /// With no coerce callback the value passes through unchanged; with one, its return value
        /// replaces newVal.
        /// </summary>
        private object depPropCoerce(IBoundValue obj, object newVal) {
            object val = newVal;
            if (obj != null && obj.PropertyInfo != null) {
                if (obj.PropertyInfo.CoerceValueCallback != null) {
                    val = obj.PropertyInfo.CoerceValueCallback(this, newVal);
                }
            }
            return val;
        }

        /// <summary>
        /// Protected so derived classes can wrap each dependency property in an ordinary CLR
        /// property.
        /// </summary>
        protected object GetValue(SimpleDependencyProperty sdp) {
            return DoubleCheckLockInitLocalProps(sdp).Value;
        }

        protected void SetValue(SimpleDependencyProperty sdp, object value) {
            DoubleCheckLockInitLocalProps(sdp).Value = value;
        }

        public void SetBinding(SimpleDependencyProperty sdp, BindingBase binding) {
            DoubleCheckLockInitLocalProps(sdp).SetBinding(binding);
        }

        public void ClearBinding(SimpleDependencyProperty sdp) {
            DoubleCheckLockInitLocalProps(sdp).ClearBinding();
        }

        #region INPC implementation

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Empty hook that derived classes can override to act before the property's callback runs.
        /// </summary>
        protected virtual void OnPropertyChanging(string propertyName) { }

        protected void OnPropertyChanged(string propertyName) {
            // Copying to a local means a handler removed on another thread between the check and
            // the call is not invoked through a null field.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion INPC implementation

        #region IDisposable Members

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public bool DisposedValue { get; private set; }

        /// <summary>
        /// Called with true from Dispose and with false from the finalizer. DisposedValue is
        /// checked outside and again inside the lock, so concurrent Dispose calls run the cleanup
        /// once.
        /// </summary>
        private void Dispose(bool disposing) {
            if (!DisposedValue) {
                lock (this) {
                    if (!this.DisposedValue) {
                        DisposeClearUpdateEvents();
                        if (disposing) {
                            // Dispose Managed Resources
                            DisposeManaged();
                            // Each bound value loses its binding and is reset to the property's
                            // default before it is disposed.
                            foreach (SimpleDependencyProperty key in _localDepenedencyProps.Keys) {
                                _localDepenedencyProps[key].ClearBinding();
                                _localDepenedencyProps[key].Value = key.DefaultValue;
                                _localDepenedencyProps[key].Dispose();
                                _localDepenedencyProps[key].Value = key.DefaultValue;
                            }
                        }
                        // Free Native Resources
                        DisposeNative();
                    }
                    DisposedValue = true;
                }
            }
            DisposedValue = true;
        }

        /// <summary>
        /// In this base version, dropping all PropertyChanged subscribers first means the resets
        /// done during disposal notify no listeners.
        /// </summary>
        protected virtual void DisposeClearUpdateEvents() {
            PropertyChanged = null;
        }

        protected virtual void DisposeManaged() {
        }

        protected virtual void DisposeNative() { }

        /// <summary>
        /// The finalizer passes false, so it clears events and calls DisposeNative but leaves the
        /// BoundValues alone.
        /// </summary>
        ~SimpleDependencyObject() {
            Dispose(false);
        }

        #endregion IDisposable Members
    }

}
