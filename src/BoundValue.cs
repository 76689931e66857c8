/*
 * Holds the current value of one dependency property and can tie it to a path on a source object.
 * SetBinding builds a chain: a one-segment path gets a SimpleBoundValue that reads and writes the
 * property directly, while a longer path gets a child BoundValue bound to the rest of the path on
 * the first segment's current value, recursing down to the last segment. Changes flow up through
 * DepPropChanged into UpdateLocalValue, which coerces and raises the change events and the
 * internal callback; writes to Value flow down to the source. When a watched source reports that
 * the first path segment changed, the child chain is rebuilt.
 */
using System;
using System.ComponentModel;
using System.Linq;

using System.Globalization;

namespace GalveTor
{
    internal sealed class BoundValue<T> : INotifyPropertyChanged, INotifyPropertyChanging, IBoundValue<T>, IBoundValue, IDisposable
    {
        /// <summary>
        /// Serializes binding rewiring; it is taken before any binding's SourceLock.
        /// </summary>
        private readonly object SyncRoot = new object();

        public SimpleDependencyProperty PropertyInfo { get; private set; }

        // Local simple Dependancy property callbacks
        private InternalPropertyChangedCallback PropChangedHandler;
        private InternalPropertyCoerceCallback PropCoerceHandler;
        
        #region INotifyPropertyChange, INotifyPropertyChanging
        public event PropertyChangedEventHandler PropertyChanged;
        public event PropertyChangingEventHandler PropertyChanging;
        #endregion

        // internal implimentation of .Value
        private T _Value;                       

        private bool disposed;

        #region Binding Specific Members
        // Used to bind another IBoundValue
        private IBoundValue<T> _BoundValueSource;
        
        // Track WireIn and WireOut count to ensure no lingering subscriptions from 
        // Last Binding
        private int currentBindingWireInCount;
        private int currentBindingWireOutCount;
        /// <summary>
        /// The binding whose source is being watched; set only while the path still has segments
        /// after the first, and null for leaf bindings.
        /// </summary>
        private BindingBase _CurrentBindingInfo;
        #endregion

        /// <summary>
        /// propChangedHandler runs after each local change; propCoerceHandler may replace an
        /// incoming value before the comparison. Child BoundValues in a chain get the parent's
        /// DepPropChanged and no coercion.
        /// </summary>
        public BoundValue(SimpleDependencyProperty propertyInfo, InternalPropertyChangedCallback propChangedHandler, InternalPropertyCoerceCallback propCoerceHandler)
        {
            PropertyInfo = propertyInfo;
            PropChangedHandler = propChangedHandler;
            PropCoerceHandler = propCoerceHandler;

            if(PropertyInfo != null)
            {
               // The default is cast to T, so a DefaultValue that is not a T throws
               // InvalidCastException here; without PropertyInfo the value starts at default(T).
               _Value = (T)propertyInfo.DefaultValue;
            }
        }

        #region IBoundValue<T>, IBoundValue

        public T Value
        {
            get { return _Value; }
            set
            {
                // Equals check prevents double-calling callback when someone other
                // than this bound value changes the bind location
                if(!Utilities.ValueTypeAwareEquals(_Value, value))
                {
                    // Unbound, the value is stored locally; bound, it goes to the source, and the
                    // local value follows only once the source reports the change through
                    // DepPropChanged.
                    if(this.BoundValueSource == null)
                    {
                        UpdateLocalValue(value);
                    }
                    else
                    {
                        BoundValueSource.Value = value;
                    }
                }
            }
        }


        /// <summary>
        /// Returns true when the stored value changed. Coercion runs first and the comparison uses
        /// the coerced value: with 5 stored and 7 passed in, a coerce handler returning 5 leaves
        /// everything untouched and returns false.
        /// </summary>
        private bool UpdateLocalValue(T originalVal)
        {
            T passedInVal = originalVal;

            // Try Coercion if we can
            if (PropCoerceHandler != null)
            {
                passedInVal = (T)PropCoerceHandler(this, passedInVal);
            }

            // Do nothing, if we have coerced the value to be the same
            DependencyPropertyChangedEventArgs args = new DependencyPropertyChangedEventArgs(_Value, passedInVal, null);
            if (Utilities.ValueTypeAwareEquals(_Value, passedInVal) == false)
            {
                // Order is PropertyChanging, store, internal callback, PropertyChanged; the
                // callback receives the old value and the coerced new value with a null Property.
                _OnPropertyChanging("Value");

                _Value = passedInVal;
                if (!disposed && PropChangedHandler != null)
                {
                    PropChangedHandler(this, args);
                }

                _OnPropertyChanged("Value");

                return true;
            }
            return false;
        }

        #endregion

        #region Binding Implimentation
        /// <summary>
        /// Replacing the source disposes the previous one after the new one is stored, which drops
        /// its subscriptions and, for a BoundValue, its whole sub-chain. The comparison is by
        /// reference.
        /// </summary>
        private IBoundValue<T> BoundValueSource
        {
            get { return _BoundValueSource; }
            set
            {
                if(value != _BoundValueSource)
                {
                    var oldBinding = _BoundValueSource;
                    
                    _BoundValueSource = value;
                    
                    if(oldBinding != null)
                    {
                        oldBinding.Dispose();
                    }
                }
            }
        }
        private void DepPropChanged(IBoundValue sender, DependencyPropertyChangedEventArgs e)
        {
            // Notifications from any sender other than the current source are ignored.
            if((object)sender == (object)BoundValueSource)
            {
                UpdateLocalValue(BoundValueSource.Value);
            }
        }

        public void SetBinding(BindingBase baseInfo)
        {
            this.InternalSetBinding(baseInfo, false);
        }
        /// <summary>
        /// updatedBindingPath is true only when called from BindingBasePropchanged after the first
        /// path segment changed on the watched source.
        /// </summary>
        private void InternalSetBinding(BindingBase baseInfo, bool updatedBindingPath)
        {
            // If we are at end of binding path, dot chain
            if (String.IsNullOrWhiteSpace(baseInfo.PathRemaing))
            {
                // A leaf needs no watching at this level, because SimpleBoundValue subscribes to
                // the source itself; clearing CurrentBindingInfo unwires any earlier intermediate
                // binding.
                CurrentBindingInfo = null;

                // Set Bound Value to our source
                this.BoundValueSource =
                    new SimpleBoundValue<T>(baseInfo.Source, baseInfo.ImmediatePathProp,
                                            DepPropChanged, baseInfo.Converter, baseInfo.ConverterParameter);
            }
            else if (CurrentBindingInfo != baseInfo)
            {
                // Reached only when the binding differs under BindingBase's overloaded != (source,
                // path, converter parameter, converter type), not by reference; an equal but
                // separate Binding skips this branch.
                CurrentBindingInfo = baseInfo;
                // For source S and path 'Customer.Name', this level watches S and builds a child
                // bound to 'Name' on S.Customer, which in turn creates a SimpleBoundValue over
                // that object's Name.
                SetupBoundChild(baseInfo.PathRemaing, baseInfo.Converter, baseInfo.ConverterParameter, baseInfo.ImmediatePathProp);
            }
            else if (updatedBindingPath)
            {
                // Same binding, but its first segment now points at a different object, so the
                // child chain is rebuilt under it.
                SetupBoundChild(baseInfo.PathRemaing, baseInfo.Converter, baseInfo.ConverterParameter, baseInfo.ImmediatePathProp);
            }
            // Runs in every branch, pulling the value at the end of the possibly new chain into
            // this instance.
            UpdateLocalValue(BoundValueSource.Value);
        }

        /// <summary>
        /// Returns false when the first segment's current value is null; the new child then stays
        /// unbound and holds PropertyInfo's default value, which the caller copies up.
        /// </summary>
        private bool SetupBoundChild(String remaingProps, ISimpleValueConverter converter, object paramater, ImmediatePathInfo propInfo)
        {
            object currentValue = propInfo.GetCurrentValue();

            // Setup the Current Nested Object
            BoundValueSource = new BoundValue<T>(PropertyInfo, DepPropChanged, null);

            // Set Binding on bound value in order to initate recusion to
            // last level docChain.
            if (currentValue != null)
            {
                (this.BoundValueSource as BoundValue<T>).SetBinding(new Binding(remaingProps, currentValue) { Converter = converter, ConverterParameter = paramater });

                return true;
            }
            return false;            
        }

        /// <summary>
        /// Setting it unwires the previous binding and wires the new one under SyncRoot; the same
        /// != overload applies, so an equal binding leaves the subscriptions untouched.
        /// </summary>
        private BindingBase CurrentBindingInfo
        {
            get { return _CurrentBindingInfo; }
            set
            {
                lock(SyncRoot)
                {
                    if (_CurrentBindingInfo != value)
                    {
                        UnwireBinding(_CurrentBindingInfo);
                        _CurrentBindingInfo = value;
                        WireBinding(_CurrentBindingInfo);
                    }
                }
            } 
        }

        /// <summary>
        /// Throws ArgumentException when the binding's Source is null; for a source without
        /// INotifyPropertyChanged only the binding's own events are removed.
        /// </summary>
        private void UnwireBinding(BindingBase binding)
        {
            if(binding != null)
            {
                lock (binding.SourceLock)
                {
                    binding.SourceChanging -= binding_SourceChanging;
                    binding.SourceChanged -= binding_SourceChanged;

                    if(binding.Source is INotifyPropertyChanged)
                    {
                        (binding.Source as INotifyPropertyChanged).PropertyChanged -= BindingBasePropchanged;

                        this.currentBindingWireOutCount++;
                    }
                    else if(binding.Source == null)
                    {
                        throw new ArgumentException("Cannot remove binding on null Source.");
                    }
                }
            }
            
        }

        /// <summary>
        /// Subscribes to the binding's source-change events and, when the source implements
        /// INotifyPropertyChanged, to its PropertyChanged. A null Source throws, and any other
        /// source only logs a trace warning, so changes of the first segment are then not observed.
        /// </summary>
        private void WireBinding(BindingBase binding)
        {
            if (binding != null)
            {
                lock (binding.SourceLock)
                {
                    binding.SourceChanging += binding_SourceChanging;
                    binding.SourceChanged += binding_SourceChanged;

                    if (binding.Source is INotifyPropertyChanged)
                    {
                        (binding.Source as INotifyPropertyChanged).PropertyChanged += BindingBasePropchanged;
                        this.currentBindingWireInCount++;
                    }
                    else if (binding.Source == null)
                    {
                        throw new ArgumentException("Cannot create binding on null Source.");
                    }
                    else
                    {
                        System.Diagnostics.Trace.WriteLine(String.Format(CultureInfo.InvariantCulture, "Warning base binding of {0} for object type {1} doesn't support INotifyPropertyChanged.", binding.Path, binding.Source.GetType()));
                    }
                }
            }
        }

        /// <summary>
        /// Moves the PropertyChanged subscription onto the binding's newly assigned Source;
        /// binding_SourceChanging removes it from the old one.
        /// </summary>
        private void binding_SourceChanged(object sender, EventArgs e)
        {
            lock (this.SyncRoot)
            {
                lock (CurrentBindingInfo.SourceLock)
                {
                    if (CurrentBindingInfo.Source is INotifyPropertyChanged)
                    {
                        (CurrentBindingInfo.Source as INotifyPropertyChanged).PropertyChanged += BindingBasePropchanged;

                        this.currentBindingWireInCount++;
                    }
                }
            }
        }

        private void binding_SourceChanging(object sender, EventArgs e)
        {
            lock (SyncRoot)
            {
                lock (CurrentBindingInfo.SourceLock)
                {
                    if (CurrentBindingInfo.Source is INotifyPropertyChanged)
                    {
                        (CurrentBindingInfo.Source as INotifyPropertyChanged).PropertyChanged -= BindingBasePropchanged;

                        this.currentBindingWireOutCount++;
                    }
                }
            }
        }

        // onPropertyChanged Called when an object that we bind to has updated
        private void BindingBasePropchanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a change whose name matches the immediate segment, without any index ('Items'
            // for 'Items[2]'), rebuilds the chain; other property names are ignored.
            lock(SyncRoot)
            {
                if (CurrentBindingInfo != null)
                {
                    // If the property changed for this object was on the path,
                    // Update binding path
                    if (e.PropertyName == this.CurrentBindingInfo.ImmediatePathProp.Name)
                    {
                        InternalSetBinding(CurrentBindingInfo, true);
                    }
                }
            }
        }

        /// <summary>
        /// Disposes the source chain before unwiring; the last local value is kept rather than
        /// reset.
        /// </summary>
        public void ClearBinding()
        {
            BoundValueSource = null;
            CurrentBindingInfo = null;
        }
        #endregion

        #region INPC Event Explicit Raisers
        /// <summary>
        /// Both raisers stay silent after disposal.
        /// </summary>
        private void _OnPropertyChanged(string prop)
        {
            var changed = PropertyChanged;
            if (!disposed && changed != null)
            {
                changed(this, new PropertyChangedEventArgs(prop));
            }
        }
        private void _OnPropertyChanging(string prop)
        {
            var changing = PropertyChanging;
            if (!disposed && changing != null)
            {
                changing(this, new PropertyChangingEventArgs(prop));
            }
        }
        #endregion

        #region IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// The disposing path also tears down the binding chain and resets the value; the finalizer
        /// path only drops delegates and touches no other managed objects.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Clear Changed Events
                    CurrentBindingInfo = null;
                    BoundValueSource = null;
                    _Value = default(T);
                    PropChangedHandler = null;
                    PropCoerceHandler = null;
                    PropertyChanged = null;
                    PropertyChanging = null;
                }

                PropChangedHandler = null;
                PropCoerceHandler = null;
                PropertyChanged = null;
                PropertyChanging = null;
                disposed = true;
            }
        }

        ~BoundValue()
        {
            Dispose(false);
        }
        #endregion

    }
}
