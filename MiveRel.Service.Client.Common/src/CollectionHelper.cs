using System.Linq;

namespace MiveRel.Service.Client.Common
{
    /// <summary>
    /// Helper class for collections
    /// </summary>
    public static class CollectionHelper
    {
        /// <summary>
        /// Determines whether all elements of collection equals to first element
        /// </summary>
        /// <typeparam name="T">The element type</typeparam>
        /// <param name="input">Input collection</param>
        /// <returns>true when input isn't empty and all elements (including the first one) are equals to first element. Otherwise (empty collection or any other element not equals to the first) returns false.</returns>
        public static bool AllTheSame<T>(this System.Collections.Generic.IEnumerable<T> input)
        {
            // Null or empty input gives false. Each element is compared with Equals against the
            // first, so a one-element collection gives true.
            return input != null && input.Any() && input.All(e => e.Equals(input.First()));
        }

        /// <summary>
        /// Joins the ToString results with the separator. Null input returns null, not an empty
        /// string; an empty collection returns an empty string.
        /// </summary>
        public static string IEnumerableToString<T>(System.Collections.Generic.IEnumerable<T> objs, string separator = ", ")
        {
            if (objs == null)
                return null;

            var convertToStringResult = objs
                .Select(o => o.ToString())
                .ToArray();

            return string.Join(separator, convertToStringResult);
        }

        /// <summary>
        /// Matches by interface name, so any type implementing the non-generic IEnumerable counts,
        /// string included.
        /// </summary>
        public static bool IsEnumerableType(System.Type type)
        {
            return type.GetInterface(nameof(System.Collections.IEnumerable)) != null; 
        }
    }
}
