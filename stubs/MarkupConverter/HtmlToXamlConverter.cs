// Replacement for the MarkupConverter library (not to be had here): turns the little HTML the wizard's
// strings hold (p, br, b) into FlowDocument XAML.
using System.Security;
using System.Text;
using System.Xml;

namespace MarkupConverter
{
    public static class HtmlToXamlConverter
    {
        public static string ConvertHtmlToXaml(string htmlString, bool asFlowDocument)
        {
            XmlDocument html = new XmlDocument();
            // Unlike the library's tolerant parser, this throws on HTML that is not well-formed
            // XML, as an unclosed br.
            html.LoadXml("<html>" + htmlString + "</html>");
            StringBuilder xaml = new StringBuilder();
            string root = asFlowDocument ? "FlowDocument" : "Section";
            xaml.Append("<" + root + " xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">");
            bool inParagraph = false;
            foreach (XmlNode node in html.DocumentElement.ChildNodes)
            {
                if (node.Name == "p")
                {
                    if (inParagraph) xaml.Append("</Paragraph>");
                    inParagraph = false;
                    xaml.Append("<Paragraph>");
                    AppendInlines(node, xaml);
                    xaml.Append("</Paragraph>");
                    continue;
                }
                if (!inParagraph) xaml.Append("<Paragraph>");
                inParagraph = true;
                AppendInline(node, xaml);
            }
            if (inParagraph) xaml.Append("</Paragraph>");
            return xaml.Append("</" + root + ">").ToString();
        }

        private static void AppendInlines(XmlNode parent, StringBuilder xaml)
        {
            foreach (XmlNode node in parent.ChildNodes) AppendInline(node, xaml);
        }

        private static void AppendInline(XmlNode node, StringBuilder xaml)
        {
            // Other tags keep only their text here; the library also renders italics, links and
            // lists.
            if (node.Name == "br") xaml.Append("<LineBreak/>");
            else if (node.Name == "b")
            {
                xaml.Append("<Bold>");
                AppendInlines(node, xaml);
                xaml.Append("</Bold>");
            }
            else if (node is XmlText || node is XmlWhitespace) xaml.Append("<Run>" + SecurityElement.Escape(node.Value) + "</Run>");
            else AppendInlines(node, xaml);
        }
    }
}
