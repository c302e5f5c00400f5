using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Orders items by the value of the property named in SortString, read through T (the
    /// interface type) rather than the runtime type.
    /// </summary>
    [ComVisible(false)]
    internal class Sorter<T> : IComparer<T>
    {
        internal string SortString { get; set; }

        public int Compare(T x, T y)
        {
            PropertyInfo property = typeof(T).GetProperty(SortString);
            return Comparer<object>.Default.Compare(property.GetValue(x, null), property.GetValue(y, null));
        }
    }
}
