using System;
using System.ComponentModel;

namespace GalveTor
{
    /// <summary>
    /// Binds to the last path segment on one owner object. It reads through ImmediatePathInfo,
    /// optionally converts the value, and re-reads it when the owner raises PropertyChanged for
    /// that segment's name.
    /// </summary>
    internal class SimpleBoundValue<T> : IBoundValue<T>, IBoundValue, IDisposable, INotifyPropertyChanged, INotifyPropertyChanging
    {
        public object Owner { get; private set; }

        /// <summary>
        /// Always null, because this value is not tied to a registered property.
        /// </summary>
        public SimpleDependencyProperty PropertyInfo { get { return null; } }

        // Callback back to the bound value (if we have one) that we have updated
        private InternalPropertyChangedCallback PropChangedHandler;

        // Stores all information nessessary to retrieve value of our bound object + path (ex. MyProp.SubProp[2].Flag)
        private ImmediatePathInfo propInfo;        

        // UI Trigger to tell the UI to update itself
        public event PropertyChangingEventHandler PropertyChanging;
        public event PropertyChangedEventHandler PropertyChanged;

        private T _Value;

        private readonly ISimpleValueConverter Converter;
        private readonly object ConverterParameter;

        protected bool disposed;

        public SimpleBoundValue(object owner, ImmediatePathInfo propInfo, InternalPropertyChangedCallback propChangedHandler, ISimpleValueConverter converter, object parameter)
            : this(owner, propInfo, converter, parameter)
        {
            PropChangedHandler = propChangedHandler;
        }

        /// <summary>
        /// Throws ArgumentNullException when owner or propInfo is null.
        /// </summary>
        public SimpleBoundValue(object owner, ImmediatePathInfo propInfo, ISimpleValueConverter converter, object parameter)
        {
            // Check passed in parameters
            if (owner == null)
            {
                throw new ArgumentNullException("owner", "Owner cannot be null");
            }
            if (propInfo == null)
            {
                throw new ArgumentNullException("propInfo", "propInfo cannont be null");
            }
            if (!typeof(T).IsAssignableFrom(propInfo.PropertyType))
            {
                throw new ArgumentException("propInfo is for a property of type '" + propInfo.PropertyType + "' for specified type of '" + typeof(T) + "'");
            }

            Owner = owner;
            this.propInfo = propInfo;

            // Subscribe to update notification to property change so we can update automatically
            if (Owner is INotifyPropertyChanged)
            {
                (Owner as INotifyPropertyChanged).PropertyChanged += SimpleBoundObject_PropertyChanged;
            }

            // Converter must be set before the initial GetValue below, so the first read is
            // converted too.
            Converter = converter;
            ConverterParameter = parameter;

            // Initialize ourselves to the current value.
            GetValue();
        }

        /// <summary>
        /// Only a change to this segment's property name triggers a re-read, and nothing is read
        /// after Dispose.
        /// </summary>
        private void SimpleBoundObject_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!disposed)
            {
                // property changed only if prop changed is propInfo prop name
                if (e.PropertyName == propInfo.Name)
                {
                    GetValue();
                }
            }
        }

        /// <summary>
        /// PropertyChanging is raised on every read, but PropertyChanged only when the converted
        /// value differs. In args, OldValue is the previous stored value and NewValue is the raw,
        /// unconverted read.
        /// </summary>
        private void GetValue()
        {
            OnPropertyChanging("Value");
            
            // The raw value must be castable to T even when a converter will replace it; otherwise
            // this throws InvalidCastException.
            T passedinValue = (T)propInfo.GetCurrentValue();
            DependencyPropertyChangedEventArgs args = new DependencyPropertyChangedEventArgs(this._Value, passedinValue, null);

            if(Converter != null)
            {
                // targetType is the runtime type of the current value, or null while that value is
                // null.
                Type argType = null;
                if (_Value != null)
                    argType = _Value.GetType();

                passedinValue = (T)Converter.Convert(passedinValue, argType, ConverterParameter, System.Globalization.CultureInfo.CurrentUICulture);
            }

            // Verify property value has actually changed locally before triggering handler.
            if (!Utilities.ValueTypeAwareEquals(_Value, passedinValue))
            {
                _Value = passedinValue;

                if (PropChangedHandler != null)
                {
                    PropChangedHandler(this, args);
                }
                  

                // Trigger normal UI update if the property value is this object's actual property
                // Important for non-bound access, because the onPropertyChanged is raised when we wire
                // to the object in the constructor
                OnPropertyChanged("Value");
            }
        }

        #region INotifyPropertyChanged impliments
        

        public T Value
        {
            get
            {
                return _Value;
            }
            set
            {
                // The value is written unconverted; Converter applies only to reads.
                propInfo.SetCurrentValue(value);

                // An indexed write changes a list element, so the owner raises no PropertyChanged
                // for it and the value must be re-read here.
                if (propInfo.IsIndexed)
                {
                    // Method called automatically if isn't indexed
                    GetValue();
                }
            }
        }

        protected void OnPropertyChanging(string propertyName)
        {
            var changingEvent = PropertyChanging;
            if (changingEvent != null)
            {
                changingEvent(this, new PropertyChangingEventArgs(propertyName));
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            var changedEvent = PropertyChanged;
            if (changedEvent != null)
            {
                changedEvent(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        #region IDisposable impliments
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only an explicit Dispose unsubscribes from the owner; the finalizer just marks the
        /// object as disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // free all objects/clear events
                    if (Owner != null && Owner is INotifyPropertyChanged)
                    {
                        (Owner as INotifyPropertyChanged).PropertyChanged -= SimpleBoundObject_PropertyChanged;
                    }

                    Owner = null;
                    propInfo = null;

                    _Value = default(T);
                    PropChangedHandler = null;

                    PropertyChanging = null;
                    PropertyChanged = null;
                    
                }

                disposed = true;
            }
        }

        ~SimpleBoundValue()
        {
            Dispose(false);
        }
        #endregion
    }
}
