/*
 * Provides one shared zero-length object array so callers need not allocate their own.
 */
namespace GalveTor
{
    static class Constants
    {
        static object[] _EmptyObjectArray = new object[0];
        public static object[] EmptyObjectArray { get { return _EmptyObjectArray; } }
    }
}
