// Stand-in for CATIA V5: the collections of the CATIA stand-in (INFITF.Collection), indexed from 1 or by name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Catia
{
    /// <summary>
    /// A collection of stand-in objects; what is added gets a name unique in it.
    /// </summary>
    public class CatiaCollection<T> : CatiaObject, INFITF.Collection, ICatiaCollection where T : CatiaObject
    {
        internal readonly List<T> Items = new List<T>();

        public CatiaCollection(object parent)
        {
            Parent = parent;
        }

        public int Count => Listed.Count;

        /// <summary>What CATIA lists in it: its items, unless a collection lists more.</summary>
        internal virtual List<T> Listed => Items;

        /// <summary>The item at a 1-based index or with a name; throws when there is none.</summary>
        internal T Find(object index)
        {
            List<T> listed = Listed;
            if (index is string name)
            {
                return listed.FirstOrDefault(i => i.Name == name) ?? throw new ArgumentException($"No item named '{name}' in {Parent}.");
            }
            int position = Convert.ToInt32(index, CultureInfo.InvariantCulture);
            if (position < 1 || position > listed.Count)
            {
                throw new ArgumentException($"Index {position} is out of the range 1..{listed.Count}.");
            }
            return listed[position - 1];
        }

        /// <summary>Adds <paramref name="item"/>, named <c>baseName.n</c> with the first free n when a base name is given.</summary>
        internal T Add(T item, string baseName = null)
        {
            if (baseName != null)
            {
                item.Name = Enumerable.Range(1, Items.Count + 1).Select(n => baseName + "." + n).First(n => Items.All(i => i.Name != n));
            }
            item.Parent = this;
            Items.Add(item);
            return item;
        }

        public virtual bool Remove(CatiaObject item) => item is T member && Items.Remove(member);
    }
}
