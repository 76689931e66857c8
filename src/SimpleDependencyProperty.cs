/*
 * Registers property descriptors per owner type and answers which descriptors apply to a given
 * type. Register appends to the owner type's list; GetPropertyList gathers the lists of every
 * registered type that the requested type is assignable to, including itself, its base classes and
 * its interfaces. It caches that result per type and returns the same cached list on later calls.
 * List changes and cache building share the lock on RegisteredPropertyListPerType.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace GalveTor
{
    public class SimpleDependencyProperty
    {
        #region Static Members

        /// <summary>
        /// Maps each owner type to the properties registered with exactly that owner.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, List<SimpleDependencyProperty>> RegisteredPropertyListPerType;
        /// <summary>
        /// Maps each requested type to its combined list, filled lazily by GetPropertyList.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, List<SimpleDependencyProperty>> RegisteredPropertyListTotal;

        static SimpleDependencyProperty()
        {
            RegisteredPropertyListPerType = new ConcurrentDictionary<Type, List<SimpleDependencyProperty>>();
            RegisteredPropertyListTotal = new ConcurrentDictionary<Type, List<SimpleDependencyProperty>>();
        }

        /// <summary>
        /// Names are not checked for duplicates: registering the same name twice for one owner adds
        /// a second entry. A null defaultValue falls back to the type's default.
        /// </summary>
        public static SimpleDependencyProperty Register(string name, Type propertyType, Type ownerType,
                                                        PropertyChangedCallback propertyChangedCallback = null,
                                                        CoerceValueCallback coerceValueCallback = null,
                                                        object defaultValue = null)
        {
            SimpleDependencyProperty retVal = new SimpleDependencyProperty(name, propertyType, ownerType, defaultValue, propertyChangedCallback, coerceValueCallback);


            // Push retVal Dependancy property to list
            if (!RegisteredPropertyListPerType.ContainsKey(ownerType))
            {
                lock (RegisteredPropertyListPerType)
                {
                    if (!RegisteredPropertyListPerType.ContainsKey(ownerType))
                    {
                        RegisteredPropertyListPerType.TryAdd(ownerType, new List<SimpleDependencyProperty>());
                    }
                }
            }
            // The list is appended under the lock that GetPropertyList holds while it copies it.
            lock (RegisteredPropertyListPerType)
            {
                RegisteredPropertyListPerType[ownerType].Add(retVal);
            }


            return retVal;
        }

        /// <summary>
        /// The combined list is built on the first request for a type and never refreshed, so
        /// registrations made later for any of its base types do not appear in it. The order
        /// between types follows the dictionary's key enumeration.
        /// </summary>
        internal static List<SimpleDependencyProperty> GetPropertyList(Type simpleDependancyObjectType)
        {
            if (!RegisteredPropertyListTotal.ContainsKey(simpleDependancyObjectType))
            {
                lock (RegisteredPropertyListPerType)
                {
                    if (!RegisteredPropertyListTotal.ContainsKey(simpleDependancyObjectType))
                    {
                        List<SimpleDependencyProperty> propList = new List<SimpleDependencyProperty>();
                        foreach (Type t in RegisteredPropertyListPerType.Keys)
                        {
                            if (t.IsAssignableFrom(simpleDependancyObjectType))
                            {
                                propList.AddRange(RegisteredPropertyListPerType[t]);
                            }
                        }

                        RegisteredPropertyListTotal.TryAdd(simpleDependancyObjectType, propList);
                    }
                }
            }

            return RegisteredPropertyListTotal[simpleDependancyObjectType];
        }

        private static object GetDefaultValue(Type t)
        {
            // Value types get their zero instance, such as 0 for int or false for bool; reference
            // types get null.
            if (t.IsValueType)
            {
                return Activator.CreateInstance(t);
            }
            else
            {
                return null;
            }
        }

        #endregion

        internal CoerceValueCallback CoerceValueCallback { get; private set; }
        public ISimpleValueConverter Converter { get; set; }

        private SimpleDependencyProperty(string name, Type propertyType, Type ownerType, object defaultValue,
             PropertyChangedCallback propertyChangedCallback, CoerceValueCallback coerceCallback)
        {
            Name = name;
            PropertyType = propertyType;
            OwnerType = ownerType;

            this.CoerceValueCallback = coerceCallback;

            // Null selects the type default, so an int property registered without a default gets
            // DefaultValue 0, which BoundValue later casts to T.
            if (defaultValue != null)
            {
                DefaultValue = defaultValue;
            }
            else
            {
                DefaultValue = GetDefaultValue(propertyType);
            }
            PropChangedCallback = propertyChangedCallback;
        }

        internal String Name { get; private set; }
        internal Type PropertyType { get; private set; }
        internal Type OwnerType { get; private set; }
        internal object DefaultValue { get; private set; }

        internal PropertyChangedCallback PropChangedCallback { get; private set; }

        /// <summary>
        /// Formats as the property type's full name, a space, the owner type's full name, a dot and
        /// the name, e.g. 'System.Int32 Shop.Item.Count' for an int Count on Shop.Item.
        /// </summary>
        public override string ToString()
        {
            return String.Format("{0} {1}.{2}", this.PropertyType.ToString(), this.OwnerType.ToString(), this.Name);
        }
    }
}
