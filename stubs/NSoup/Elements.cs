// Stand-in for NSoup's Elements (see NSoupClient.cs): a list of elements.
using System.Collections.Generic;
using System.Linq;
using NSoup.Nodes;

namespace NSoup.Select
{
    public class Elements : List<Element>
    {
        public Elements(IEnumerable<Element> elementos) : base(elementos)
        {
        }

        public bool IsEmpty
        {
            get { return Count == 0; }
        }

        /// <summary>The elements of the given tag within each of these elements, the element itself included.</summary>
        public Elements Select(string tag)
        {
            return new Elements(this.SelectMany(e => e.GetElementsByTag(tag)));
        }
    }
}
