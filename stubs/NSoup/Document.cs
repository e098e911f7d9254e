// Stand-in for NSoup's Document (see NSoupClient.cs): the parsed page.
using HtmlAgilityPack;

namespace NSoup.Nodes
{
    public class Document : Element
    {
        public Document(HtmlNode no) : base(no)
        {
        }
    }
}
