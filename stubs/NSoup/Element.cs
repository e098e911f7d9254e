// Stand-in for NSoup's Element (see NSoupClient.cs): an HtmlAgilityPack node with the NSoup
// queries this program uses.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using NSoup.Select;

namespace NSoup.Nodes
{
    public class Element
    {
        protected readonly HtmlNode no;

        public Element(HtmlNode no)
        {
            this.no = no;
        }

        /// <summary>The attribute's decoded value, or "" when the element lacks it.</summary>
        public string Attr(string nome)
        {
            return HtmlEntity.DeEntitize(no.GetAttributeValue(nome, ""));
        }

        /// <summary>The value of a form field: a textarea's text, otherwise its value attribute.</summary>
        public string Val()
        {
            return no.Name == "textarea" ? HtmlEntity.DeEntitize(no.InnerText) : Attr("value");
        }

        /// <summary>The text of the element and its descendants, with white space collapsed.</summary>
        public string Text()
        {
            return Regex.Replace(HtmlEntity.DeEntitize(no.InnerText), @"\s+", " ").Trim();
        }

        public string Html()
        {
            return no.InnerHtml;
        }

        public Elements Children
        {
            get { return new Elements(no.ChildNodes.Where(n => n.NodeType == HtmlNodeType.Element).Select(n => new Element(n))); }
        }

        public Element GetElementById(string id)
        {
            return Todos().FirstOrDefault(e => e.Attr("id") == id);
        }

        public Elements GetElementsByTag(string tag)
        {
            return Filtrar(e => e.no.Name.Equals(tag, StringComparison.OrdinalIgnoreCase));
        }

        public Elements GetElementsByAttributeValue(string chave, string valor)
        {
            return Filtrar(e => e.no.Attributes.Contains(chave) && e.Attr(chave).Trim().Equals(valor.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        public Elements GetElementsByAttributeValueContaining(string chave, string valor)
        {
            return Filtrar(e => e.Attr(chave).IndexOf(valor, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        public Elements GetElementsContainingText(string texto)
        {
            return Filtrar(e => e.Text().IndexOf(texto, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>This element and its descendant elements, in document order.</summary>
        internal Elements Todos()
        {
            return new Elements(no.DescendantsAndSelf().Where(n => n.NodeType == HtmlNodeType.Element).Select(n => new Element(n)));
        }

        private Elements Filtrar(Func<Element, bool> condicao)
        {
            return new Elements(Todos().Where(condicao));
        }
    }
}
