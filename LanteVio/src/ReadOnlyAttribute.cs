/*
 * Marker attribute for properties; GetReadOnly reports whether a member carries it.
 */
using System;
using System.Reflection;

namespace LanteVio
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ReadOnlyAttribute: Attribute
    {
        public ReadOnlyAttribute()
        {
        }
        /// <summary>
        /// True exactly when a ReadOnlyAttribute is present on the member.
        /// </summary>
        public static bool GetReadOnly(MemberInfo info)
        {
            return Attribute.GetCustomAttribute(info, typeof(ReadOnlyAttribute)) as ReadOnlyAttribute != null;
        }
    }
}
