using System.Collections.Generic;
using System.ComponentModel;

namespace Welvidor.Utils
{
    public static class TypeConversion
    {
        /// <summary>
        /// Reads a list such as "63 63 78" as invariant text. An empty slot between two spaces
        /// gives the default value, so positions stay aligned; an empty string gives no items.
        /// </summary>
        public static List<T> GetListFromSpaceDelimitedString<T>(string text)
        {
            List<T> list = new List<T>();
            if (string.IsNullOrWhiteSpace(text))
                return list;

            TypeConverter converter = TypeDescriptor.GetConverter(typeof(T));
            foreach (string item in text.Split(' '))
            {
                list.Add(item.Length == 0 ? default(T) : (T)converter.ConvertFromInvariantString(item));
            }
            return list;
        }
    }
}
