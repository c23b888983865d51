/*
 * Marker attribute with no data, allowed only on classes, at most once per class, and not
 * inherited.
 */
using System;

namespace Privobex.Data
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    internal sealed class DataDomainAttribute : Attribute
    {
        public DataDomainAttribute()
        {
        }
    }
}
