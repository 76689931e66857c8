/*
 * Ties one path segment, a property name with an optional '[n]' index, to a fixed source object
 * and reads or writes its current value through reflection. The property is looked up once in the
 * constructor; an indexed segment treats the property's value as an IList and addresses element n.
 */
using System;
using System.Reflection;
using System.Linq;
using System.Linq.Expressions;
using System.Collections;

namespace GalveTor
{
    public class ImmediatePathInfo
    {
        private readonly object SourceObj;
        private readonly PropertyInfo PathProperty;
        private readonly int IndexValue = -1;

        public String Name { get; private set; }
        public Type PropertyType { get; private set; }
        public bool IsIndexed { get { return IndexValue != -1; } }

        public ImmediatePathInfo(object sourceObj, String localPath)
        {
            SourceObj = sourceObj;

            string indexValueStr;
            // 'Items[2]' gives Name 'Items' and index text '2'; 'Items' gives Name 'Items' and
            // empty index text, which fails TryParse and leaves IndexValue at -1.
            Name = ParseOutParameters(localPath, out indexValueStr);
            // First throws InvalidOperationException when no public property of the source's type
            // has this name; sourceObj must not be null.
            PathProperty = sourceObj.GetType().GetProperties().First(prop => prop.Name == Name);

            int value;
            if(Int32.TryParse(indexValueStr, out value))
            {
                IndexValue = value;
            }
            else
            {
                IndexValue = -1;
            }
            PropertyType = PathProperty.PropertyType;
        }

        /// <summary>
        /// For an indexed segment, a null list or an index at or past Count gives null rather than
        /// throwing; a property value that is not an IList throws InvalidCastException.
        /// </summary>
        public object GetCurrentValue()
        {
            object retVal = null;
            
            if(IndexValue == -1)
            {
                retVal = PathProperty.GetValue(SourceObj, null);
            }
            else
            {
                IList list = (IList) PathProperty.GetValue(SourceObj, null);

                if(list != null && list.Count > IndexValue)
                {
                    retVal = list[IndexValue];
                }
                else
                {
                    retVal = null;
                }
            }

            return retVal;
        }

        /// <summary>
        /// An unindexed write to a read-only property is silently skipped; an indexed write leaves
        /// range checks to the list's indexer.
        /// </summary>
        public void SetCurrentValue(object newVal)
        {
            if (IndexValue == -1)
            {
                if(PathProperty.CanWrite)
                {
                    PathProperty.SetValue(SourceObj, newVal, null);
                }
            }
            else
            {
                IList list = (IList)PathProperty.GetValue(SourceObj, null);
                list[IndexValue] = newVal;
            }
        }
        #region Static Private Members

        /// <summary>
        /// Splits on '[', ',' and ']', dropping empty parts: one part is a plain name, two parts
        /// are a name and its index text, and three or more, as in 'Grid[1,2]', throw
        /// ArgumentException.
        /// </summary>
        private static string ParseOutParameters(string pathSegment, out string parameters)
        {
            parameters = String.Empty;
            char[] seperators = new char[] { '[', ',', ']' };
            if(String.IsNullOrEmpty(pathSegment))
            {
                return "";
            }
            var options = pathSegment.Split(seperators, StringSplitOptions.RemoveEmptyEntries);
            if(options.Length == 0)
            {
                return "";
            }
            else if(options.Length == 1 || options.Length == 2)
            {
                if(options.Length == 2)
                {
                    parameters = options[1];
                }

                return options[0];
            }
            else
            {
                throw new ArgumentException("Unable to resolve path '" + pathSegment + "'");
            }
        }

#endregion
    }
}
