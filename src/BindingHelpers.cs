/*
 * Resolves a dotted property path such as 'Order.Items[2].Name' against an object by reflection,
 * one segment at a time. Each segment names a public property, optionally followed by an integer
 * index in brackets that is applied to the property's value as an IList. Resolution stops with
 * false when a property is missing or a value along the way is null, and throws when an index is
 * used on a value that is not a list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace GalveTor
{
    public static class BindingHelpers
    {
        /// <summary>
        /// The object reached at the end is cast to T, so it must be a T or the final cast throws
        /// InvalidCastException.
        /// </summary>
        public static bool TryResolve<T>(T sourceObject, String path, out T value)
        {
            value = default(T);
            if(sourceObject == null)
            {
                return false;
            }

            if(String.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            String[] segments = path.Split(new char[] { '.' });

            Object currentObject = sourceObject;
            PropertyInfo foundProp = null;
            
            Object nextObject;
            bool? failedResolve = null;
            foreach (String rawSegment in segments)
            {
                String actualProperyName;
                int propIndex;
                bool isIndex = IsPropNameIndexed(rawSegment, out actualProperyName, out propIndex);

                // Find Property of Current Object
                foundProp = currentObject.GetType().GetProperties().FirstOrDefault((tempProp) => 
                {
                    // Matches by exact, case-sensitive name among the type's public properties;
                    // the first match wins.
                    return tempProp.Name == actualProperyName;
                });

                // If property found, set current object
                // otherwise, bail
                if(foundProp != null)
                {
                    nextObject = foundProp.GetValue(currentObject, null);
                    if(isIndex && nextObject != null)
                    {
                        IList arr = nextObject as IList;
                        if(arr != null)
                        {
                            // An index outside the list is passed straight to the IList indexer,
                            // whose exception propagates.
                            nextObject = arr[propIndex];
                        }
                        else
                        {
                            throw new ArgumentOutOfRangeException("Indexed path " + rawSegment +
                                " found but property is of type "+ nextObject.GetType()+".");
                        }
                    }

                    // A null value ends the walk even when it comes from the last segment, so a
                    // path that resolves to null returns false.
                    if (nextObject == null)
                    {
                        failedResolve = false;
                        break;
                    }
                    else
                    {
                        currentObject = nextObject;
                    }
                }
                else
                {
                    failedResolve = true;
                    break;
                }
            }

            // failedResolve stays null only when every segment resolved to a non-null value.
            if (!failedResolve.HasValue)
            {
                value = (T)currentObject;
                return true;
            }
            else
            {
                if (failedResolve.Value)
                {
                    return false;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Uses the first '[' and the first ']': 'Items[3]' gives propName 'Items' and index 3; a
        /// segment without both brackets returns false with propName unchanged and index -1.
        /// </summary>
        private static bool IsPropNameIndexed(String rawSegment, out String propName, out int index)
        {
            index = -1;
            if(rawSegment.Contains('[') && rawSegment.Contains(']'))
            {
                int startBracket = rawSegment.IndexOf('[');
                int endBracket = rawSegment.IndexOf(']');
                string locationStr = rawSegment.Substring(startBracket+1, endBracket - (startBracket + 1));

                propName = rawSegment.Substring(0, startBracket);

                // Non-numeric text between the brackets, as in 'Items[x]', makes int.Parse throw
                // FormatException.
                index = int.Parse(locationStr, CultureInfo.InvariantCulture);
                return true;
            }

            propName = rawSegment;
            return false;
        }
    }
}
