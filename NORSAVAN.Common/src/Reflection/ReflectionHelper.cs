using System;
using System.Linq;
using System.Reflection;

namespace NORSAVAN.Common.Reflection
{
    public static class ReflectionHelper
    {
        /// <summary>
        /// Returns an empty string when the member has no DescriptionAttribute.
        /// </summary>
        public static string GetDescription(this Enum value, bool inherit = false)
        {
            return value.GetAttribute<System.ComponentModel.DescriptionAttribute>(inherit)?.Description ?? string.Empty;
        }

        /// <summary>
        /// The member is found by ToString, so a combined flags value or an undefined number finds
        /// no field and null is then returned.
        /// </summary>
        public static T GetAttribute<T>(this Enum value, bool inherit = false) where T: Attribute
        {
            return value.GetType().GetField(value.ToString())?.GetAttribute<T>(inherit);
        }

        /// <summary>
        /// When the attribute appears several times, the first one returned by the provider is
        /// used.
        /// </summary>
        public static T GetAttribute<T>(this ICustomAttributeProvider provider, bool inherit = false) where T : Attribute
        {
            return provider.GetCustomAttributes(typeof(T), inherit).OfType<T>().FirstOrDefault();
        }
    }
}
