/*
 * Builds one WebForm for every form element in a parsed document, in document order, and exposes
 * them read-only by position or by id or name. Forms are added through the protected Items list
 * because ReadOnlyCollection has no public add.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using HtmlAgilityPack;

namespace JalroVan.Web
{
    public class WebFormCollection : ReadOnlyCollection<WebForm>
    {
        internal WebFormCollection(HtmlDocument document, HttpBrowser browser, Uri url)
            : base(new List<WebForm>())
        {
            var formCollection = document.DocumentNode.SelectNodes("//form");
            if (formCollection != null)
            {
                foreach (var htmlNode in formCollection)
                {
                    Items.Add(new WebForm(htmlNode, browser, url));
                }
            }
        }

        /// <summary>
        /// Returns the first form whose Id or Name equals the string exactly, or null if none does.
        /// A null argument matches the first form that lacks either attribute.
        /// </summary>
        public WebForm this[string index]
        {
            get
            {
                foreach (var webForm in this)
                {
                    if (webForm.Id == index || webForm.Name == index)
                    {
                        return webForm;
                    }
                }
                return null;
            }
        }
    }
}
