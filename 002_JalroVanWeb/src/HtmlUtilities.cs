using System.Collections.Generic;
using HtmlAgilityPack;

namespace JalroVan.Web
{
    internal static class HtmlUtilities
    {
        /// <summary>
        /// The node and all its descendants, in document order.
        /// </summary>
        public static IEnumerable<HtmlNode> GetChildNodes(HtmlNode node)
        {
            return node.DescendantsAndSelf();
        }
    }
}
