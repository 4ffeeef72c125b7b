/*
 * Holds the HTML text of one response, parses it with HtmlAgilityPack, and builds its forms at
 * construction. Html and ToString return the text exactly as given, while HtmlDecoded decodes it
 * afresh on each read. The static constructor changes how form elements are parsed before any page
 * is loaded.
 */
using System;
using System.Net;
using HtmlAgilityPack;

namespace JalroVan.Web
{
    public class Webpage
    {
        private readonly HtmlDocument document;
        private readonly WebFormCollection forms;
        private readonly string html;

        public WebFormCollection Forms
        {
            get { return forms; }
        }

        public string Html
        {
            get { return html; }
        }

        public string HtmlDecoded
        {
            get { return WebUtility.HtmlDecode(html); }
        }

        /// <summary>
        /// ElementsFlags is a static HtmlAgilityPack table, so this setting applies to every
        /// HtmlDocument parsed in the process, not only to these pages.
        /// </summary>
        static Webpage()
        {
            // A form's fields are its following siblings, as WebForm reads them.
            HtmlNode.ElementsFlags["form"] = HtmlElementFlag.Empty | HtmlElementFlag.CanOverlap;
        }

        internal Webpage(string html, HttpBrowser browser, Uri url)
        {
            this.html = html;
            document = new HtmlDocument();
            document.LoadHtml(html);
            // Built after LoadHtml so the forms see the parsed tree; each form's query is fixed
            // from this initial markup.
            forms = new WebFormCollection(document, browser, url);
        }

        public override string ToString()
        {
            return html;
        }
    }
}
