using System.Collections.Generic;
using System.Linq;

namespace Welvidor.Ext.Extensions
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// A new list holding the same items, typed as a base class or interface of theirs.
        /// </summary>
        public static List<TTo> ConvertCollectionToCollectionOf<TFrom, TTo>(this IEnumerable<TFrom> source) where TFrom : TTo
        {
            return source.Select(item => (TTo)item).ToList();
        }
    }
}
