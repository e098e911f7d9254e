// Stand-in for the NSoup HTML parser (not served by NuGet here): only the members this program
// calls, with the parsing handed on to HtmlAgilityPack.
using HtmlAgilityPack;
using NSoup.Nodes;

namespace NSoup
{
    public static class NSoupClient
    {
        public static Document Parse(string html)
        {
            HtmlDocument documento = new HtmlDocument();
            documento.LoadHtml(html ?? "");
            return new Document(documento.DocumentNode);
        }
    }
}
