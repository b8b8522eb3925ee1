/*
 * Extension helpers: one checks whether any sequence, generic or not, has at least one element,
 * and one reads an enum value's Description attribute text.
 */
using System;
using System.Collections;
using System.Linq;

namespace GalraRo.MonitorIntegracaoWMS.Enums
{
    public static class EnumerableExtensions
    {
        public static bool HasItems(this IEnumerable list)
        {
            // A null list gives false instead of throwing, and Any stops at the first element
            // found.
            return list != null && list.Cast<object>().Any();
        }

        public static string ToDescriptionString(this Enum val)
        {
            var attributes = (System.ComponentModel.DescriptionAttribute[])val.GetType().GetField(val.ToString()).GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false);
            // Enum fields without a Description attribute yield an empty string.
            return attributes.Length > 0 ? attributes[0].Description : string.Empty;
        }
    }
}
