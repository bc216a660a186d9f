/*
 * Property attribute that supplies a display name; GetName falls back to the member's own name.
 */
using System;
using System.Reflection;

namespace LanteVio
{
    [AttributeUsage(AttributeTargets.Property)]
    public class NameAttribute: Attribute
    {
        private string _Name;
        public NameAttribute(string name)
        {
            _Name = name;
        }
        public static string GetName(MemberInfo info)
        {
            NameAttribute attribute = Attribute.GetCustomAttribute(info, typeof(NameAttribute)) as NameAttribute;
            // Without the attribute, the member's declared name is used.
            if (attribute == null)
                return info.Name;
            return attribute._Name;
        }
    }
}
