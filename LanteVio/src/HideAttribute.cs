/*
 * Marker attribute for properties; GetHide reports whether a member carries it.
 */
using System;
using System.Reflection;

namespace LanteVio
{
    [AttributeUsage(AttributeTargets.Property)]
    public class HideAttribute: Attribute
    {
        public HideAttribute()
        {
        }
        /// <summary>
        /// Returns true exactly when the member has a HideAttribute, because the cast yields null
        /// otherwise.
        /// </summary>
        public static bool GetHide(MemberInfo info)
        {
            return Attribute.GetCustomAttribute(info, typeof(HideAttribute)) as HideAttribute != null;
        }
    }
}
