/*
 * Describes one binding: a dotted property path, an optional source object, and a converter with
 * its parameter. Source may be assigned once; that assignment raises SourceChanging, stores the
 * value, raises SourceChanged and then splits Path into its first segment, wrapped as an
 * ImmediatePathInfo over the source, and the rest of the path in PathRemaing, which BoundValue
 * reads to build its chain. Equality compares source, path, converter parameter and converter
 * type, so two separately built bindings can compare equal.
 */
using System;
using System.Linq;
using System.Linq.Expressions;

namespace GalveTor
{
    public abstract class BindingBase
    {
        /// <summary>
        /// Guards Source assignment; BoundValue also takes it while it adds or removes handlers on
        /// this binding and its source.
        /// </summary>
        internal readonly object SourceLock = new object();

        public String Path { get; set; }     
        public ISimpleValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }

        public event EventHandler SourceChanging;
        public event EventHandler SourceChanged;

        /// <summary>
        /// Counts Source assignments; any value above zero makes the setter throw.
        /// </summary>
        private int updateSourceCount = 0;
        private object _Source;
        public object Source
        {
            get { return _Source; }
            set
            {
                lock (this.SourceLock)
                {
                    // The check and the increment sit under SourceLock, so two threads cannot both
                    // make the first assignment.
                    if (updateSourceCount == 0)
                    {
                        OnSourceChanging();
                        _Source = value;
                        OnSourceChanged();
                        // Runs after SourceChanged, so SourceChanged handlers still see the
                        // ImmediatePathProp and PathRemaing from before this assignment, which are
                        // null on a first set.
                        UpdateNestedBinding();
                        // Incremented only after the events and the path split finish; if one of
                        // them throws, the count stays zero and Source can be set again.
                        updateSourceCount++;
                    }
                    else
                    {
                        throw new System.InvalidOperationException("Source can only be updated once");
                    }
                }
            }
        }    

       

        private string _PathRemaing;              

        internal ImmediatePathInfo ImmediatePathProp { get; private set; }
        internal string PathRemaing { get { return _PathRemaing; } }

        /// <summary>
        /// Path is read only here, when Source is assigned; changing Path afterwards leaves
        /// ImmediatePathProp and PathRemaing as they were.
        /// </summary>
        private void UpdateNestedBinding()
        {
            string immediatePath;
            // Path 'Order.Items[2].Name' gives immediatePath 'Order' and PathRemaing
            // 'Items[2].Name'; path 'Name' gives 'Name' and an empty PathRemaing.
            bool haveParts = GetRemaingProps(this.Path, out immediatePath, out _PathRemaing);

            if (_Source == null || !haveParts)
            {
                ImmediatePathProp = null;
            }
            else
            {
                // ImmediatePathInfo throws if the source type has no public property with this
                // segment's name.
                ImmediatePathProp = new ImmediatePathInfo(_Source, immediatePath);
            }
        }



        protected BindingBase() : base() { }


        #region Event Helpers
        private void OnSourceChanging()
        {
            var changing = SourceChanging;
            if(changing != null)
            {
                changing(this, new EventArgs());
            }
        }
        private void OnSourceChanged()
        {
            var changed = SourceChanged;
            if (changed != null)
            {
                changed(this, new EventArgs());
            }
        }
        #endregion

        #region Operator Overloads
        public static bool operator ==(BindingBase lhObj, BindingBase rhObj)
        {
            // The casts to object avoid calling this operator recursively; two nulls are equal,
            // one null against a non-null is not.
            if((object)lhObj == null || (object)rhObj == null)
            {
                return ((object)lhObj == (object)rhObj);   
            }

            bool retVal = Utilities.ValueTypeAwareEquals(lhObj.Source, rhObj.Source) &&
                          lhObj.Path == rhObj.Path &&
                          Utilities.ValueTypeAwareEquals(lhObj.ConverterParameter, rhObj.ConverterParameter);

            // Converters count as equal when both are null or when they share a runtime type,
            // whatever their instances or state.
            if(lhObj.Converter == null || rhObj.Converter == null)
            {
                retVal &= (object)lhObj.Converter == (object)rhObj.Converter;
            }
            else
            {
                retVal &= lhObj.Converter.GetType() == rhObj.Converter.GetType();
            }

            return retVal;
        }
        public static bool operator !=(BindingBase lhObj, BindingBase rhObj)
        {
            return !(lhObj == rhObj);
        }

        public override int GetHashCode()
        {
            // Only Path and Source feed the hash, combined by XOR; the result is 0 when both are
            // null.
            int retVal = 0;

            if (this.Path != null)
            {
                retVal ^= this.Path.GetHashCode();
            }
            if (this.Source != null)
            {
                retVal ^= this.Source.GetHashCode();
            }

            return retVal;
        }

        public override bool Equals(Object obj)
        {
            // Anything that is not a BindingBase becomes null through the as cast and so compares
            // unequal.
            var bind = obj as BindingBase;
            return this == bind;
        }
#endregion

        #region Static Utilities Members

        /// <summary>
        /// Returns false with both outputs empty for a null, empty or whitespace path; otherwise
        /// propName is the text before the first dot and remaingPropsPath the rest rejoined with
        /// dots, or empty when there is no dot. For 'a.b.c' that gives 'a' and 'b.c'.
        /// </summary>
        private static bool GetRemaingProps(String currentPath, out String propName, out String remaingPropsPath)
        {
            propName = "";
            remaingPropsPath = "";

            if(String.IsNullOrWhiteSpace(currentPath))
            {
                return false;
            }

            // Brackets get no special treatment here, so 'Items[2].Name' splits into 'Items[2]'
            // and 'Name'.
            String[] segments = currentPath.Split(new[] { '.' });

            if(segments.Length < 1)
            {
                return false;
            }

            propName = segments[0];
            String[] remaining = new String[segments.Length - 1];

            if (remaining.Length > 0)
            {
                Array.ConstrainedCopy(segments, 1, remaining, 0, remaining.Length);
            }

            if (remaining.Length > 0)
            {
                remaingPropsPath = String.Join(".", remaining);
            }

            return true;
        }

#endregion
    }
}
