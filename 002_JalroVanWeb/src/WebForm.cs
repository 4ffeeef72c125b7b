/*
 * Lets code fill in and submit one HTML form the way a browser would. The constructor gathers the
 * form's field nodes and builds a name/value query from their current state. Callers can check
 * boxes and radio buttons through the Mark methods, which edit the checked attributes on the
 * shared HtmlNodes and record the field name. They can also edit Query directly. At submit time,
 * SubmitToBrowser rebuilds a query from the nodes, takes the values for recorded names from that
 * rebuilt query, and keeps Query's values for every other name, so direct edits survive. Multipart
 * forms split file fields out into WebFormFile entries for browser.MultipartPost; all other forms
 * go to browser.Navigate with the form's method.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;
using HtmlAgilityPack;

namespace JalroVan.Web
{
    /// <summary>
    /// Wraps one form node and the inputs found in the elements after it, up to the next form.
    /// Query is built at construction; checkboxes and radio groups changed by a Mark call are sent
    /// as marked at submit.
    /// </summary>
    public class WebForm
    {
        /// <summary>
        /// Supplies the fallback Action address and receives the finished submission.
        /// </summary>
        private readonly HttpBrowser browser;
        /// <summary>
        /// Nodes gathered through HtmlUtilities.GetChildNodes from each sibling that follows the
        /// form. Every Mark, Submit and query routine walks this list in the same order.
        /// </summary>
        private readonly IEnumerable<HtmlNode> childNodes;
        /// <summary>
        /// The form element itself; action, enctype, id, method and name are read from its
        /// attributes each time the matching property is read.
        /// </summary>
        private readonly HtmlNode node;

        /// <summary>
        /// Built once in the constructor. Submit overloads write the button entry into it, and
        /// SubmitToBrowser replaces its contents with what is sent, so after a submit it holds the
        /// last sent fields minus any file entries.
        /// </summary>
        private readonly NameValueCollection query;
        // Names of the checkboxes and radio groups that a Mark call changed.
        private readonly HashSet<string> markedNames = new HashSet<string>();
        /// <summary>
        /// Address of the page the form came from; relative actions are resolved against it.
        /// </summary>
        private readonly Uri url;
        /// <summary>
        /// Type values, compared after CreateQuery lower-cases them, that are not sent as plain
        /// text. Checkbox, radio and image get their own handling below. The rest are never added
        /// by CreateQuery, so a file input reaches the query only when a caller sets Query for its
        /// name.
        /// </summary>
        private static readonly string[] NotSentAsText = { "checkbox", "radio", "image", "submit", "reset", "button", "file" };

        internal WebForm(HtmlNode node, HttpBrowser browser, Uri url)
        {
            this.node = node;
            this.url = url;
            this.browser = browser;
            // Fields are read from the form's following siblings, not its descendants, up to the
            // next form or the element holding it.
            var nodeCollection = node.SelectNodes("following-sibling::*");
            // HtmlAgilityPack returns null rather than an empty collection when nothing matches,
            // so a form with no following siblings gets an empty list.
            if (nodeCollection != null)
            {
                var nodeList = new List<HtmlNode>();
                foreach (var htmlNode in nodeCollection)
                {
                    // The stopping sibling is excluded too, so a wrapper that holds the next form
                    // contributes none of its own fields.
                    if (htmlNode.Name == "form" || htmlNode.SelectSingleNode(".//form") != null)
                        break;
                    nodeList.AddRange(HtmlUtilities.GetChildNodes(htmlNode));
                }
                childNodes = nodeList;
            }
            else
            {
                childNodes = new List<HtmlNode>();
            }
            // Must run after childNodes is set. It also lower-cases type attributes and decodes
            // names in the DOM, which the Mark and Submit comparisons rely on.
            query = CreateQuery();
        }

        /// <summary>
        /// Without an action attribute this returns browser.Url, not the stored page address. An
        /// action that cannot be parsed gives null.
        /// </summary>
        public Uri Action
        {
            get
            {
                try
                {
                    if (node.Attributes["action"] != null)
                    {
                        var action = WebUtility.HtmlDecode(node.Attributes["action"].Value);
                        // Resolved against the page's address as a browser does: absolute,
                        // scheme-relative "//host/path", "/path" and relative actions alike.
                        return new Uri(url, action);
                    }
                    return browser.Url;
                }
                catch (UriFormatException)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Only "multipart/form-data", in any case, selects Multipart; any other enctype value, or
        /// none, means Application.
        /// </summary>
        public WebFormEncodingType EncodingType
        {
            get
            {
                if (node.Attributes["enctype"] != null)
                {
                    if (node.Attributes["enctype"].Value.Equals("multipart/form-data", StringComparison.OrdinalIgnoreCase))
                        return WebFormEncodingType.Multipart;
                    else
                        return WebFormEncodingType.Application;
                }
                else
                {
                    return WebFormEncodingType.Application;
                }
            }
        }

        /// <summary>
        /// Null when the attribute is absent, which the collection's string indexer relies on.
        /// </summary>
        public string Id
        {
            get
            {
                if (node.Attributes["id"] != null)
                {
                    return node.Attributes["id"].Value;
                }
                return null;
            }
        }

        /// <summary>
        /// Only "post", in any case, gives Post; any other method value, or none, is treated as
        /// Get.
        /// </summary>
        public WebFormMethod Method
        {
            get
            {
                if (node.Attributes["method"] != null)
                {
                    if (node.Attributes["method"].Value.Equals("post", StringComparison.OrdinalIgnoreCase))
                    {
                        return WebFormMethod.Post;
                    }
                    else
                    {
                        return WebFormMethod.Get;
                    }
                }
                else
                {
                    return WebFormMethod.Get;
                }
            }
        }

        public string Name
        {
            get
            {
                if (node.Attributes["name"] != null)
                {
                    return node.Attributes["name"].Value;
                }
                return null;
            }
        }

        /// <summary>
        /// The live collection, not a copy. Values a caller sets here are what gets sent for every
        /// name a Mark call has not recorded.
        /// </summary>
        public NameValueCollection Query
        {
            get { return query; }
        }

        /// <summary>
        /// Position is zero-based and counts only inputs whose type is exactly "checkbox", across
        /// the whole child list; for example, 1 picks the second checkbox. The box is only ever
        /// checked, never cleared.
        /// </summary>
        public bool MarkCheckBox(int checkBoxPosition)
        {
            var j = 0;
            foreach (var htmlNode in childNodes)
            {
                if (htmlNode.Name == "input")
                {
                    var typeAttribute = htmlNode.Attributes["type"];
                    if (typeAttribute != null && typeAttribute.Value == "checkbox")
                    {
                        if (j == checkBoxPosition)
                        {
                            htmlNode.SetAttributeValue("checked", "checked");
                            // Records the name, or "" if the box has none, so submit reads this
                            // box's state from the nodes instead of from the query.
                            markedNames.Add(htmlNode.GetAttributeValue("name", ""));
                            return true;
                        }
                        else if (j > checkBoxPosition)
                        {
                            break;
                        }
                        j++;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Only the first checkbox with this exact name is checked; later boxes sharing the name
        /// are left as they are.
        /// </summary>
        public bool MarkCheckBox(string checkBoxName)
        {
            foreach (var htmlNode in childNodes)
            {
                if (htmlNode.Name == "input")
                {
                    var typeAttribute = htmlNode.Attributes["type"];
                    var nameAttribute = htmlNode.Attributes["name"];
                    if (typeAttribute != null && typeAttribute.Value == "checkbox" && nameAttribute != null && nameAttribute.Value == checkBoxName)
                    {
                        htmlNode.SetAttributeValue("checked", "checked");
                        markedNames.Add(nameAttribute.Value);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Groups are counted each time the radio name changes, so a name that reappears after
        /// another group counts as a new group. Clears every button in the group, then checks the
        /// one at the position. Returns true when a button was checked.
        /// </summary>
        public bool MarkRadioButton(int radioButtonGroupPosition, int radioButtonPosition)
        {
            var marked = false;
            // Starts at -1 so the first radio name seen becomes group 0. For example, names a, a,
            // b, a form groups 0, 0, 1, 2.
            var i = -1;
            var j = 0;
            string groupName = null;
            foreach (var htmlNode in childNodes)
            {
                if (htmlNode.Name == "input")
                {
                    var typeAttribute = htmlNode.Attributes["type"];
                    var nameAttribute = htmlNode.Attributes["name"];
                    if (nameAttribute != null && typeAttribute != null && typeAttribute.Value == "radio")
                    {
                        if (groupName != nameAttribute.Value)
                        {
                            i++;
                            groupName = nameAttribute.Value;
                        }
                        if (i == radioButtonGroupPosition)
                        {
                            // Recorded even if no button ends up checked, so submit then sends
                            // nothing for this group.
                            markedNames.Add(nameAttribute.Value);
                            htmlNode.Attributes.Remove("checked");
                            if (j == radioButtonPosition)
                            {
                                htmlNode.SetAttributeValue("checked", "checked");
                                marked = true;
                            }
                            // Counts buttons within the chosen group only; position 0 is that
                            // group's first button.
                            j++;
                        }
                        else if (i > radioButtonGroupPosition)
                        {
                            break;
                        }
                    }
                }
            }
            return marked;
        }

        /// <summary>
        /// Type here is compared case-insensitively, unlike the other overloads. A null value
        /// matches buttons with no value attribute. Returns true when a button was checked.
        /// </summary>
        public bool MarkRadioButton(int radioButtonGroupPosition, string radioButtonValue)
        {
            var marked = false;
            // Groups are counted as in the positional overload: a new group each time the radio
            // name changes.
            var i = -1;
            string groupName = null;
            foreach (var htmlNode in childNodes)
            {
                if (htmlNode.Name == "input")
                {
                    var typeAttribute = htmlNode.Attributes["type"];
                    var nameAttribute = htmlNode.Attributes["name"];
                    var valueAttribute = htmlNode.Attributes["value"];
                    if (nameAttribute != null && typeAttribute != null && typeAttribute.Value.Equals("radio", StringComparison.OrdinalIgnoreCase))
                    {
                        if (groupName != nameAttribute.Value)
                        {
                            i++;
                            groupName = nameAttribute.Value;
                        }
                        if (i == radioButtonGroupPosition)
                        {
                            markedNames.Add(nameAttribute.Value);
                            htmlNode.Attributes.Remove("checked");
                            // The comparison is exact and case-sensitive against the value
                            // attribute as stored; every matching button in the group is checked.
                            if ((valueAttribute == null && radioButtonValue == null) || (valueAttribute != null && valueAttribute.Value == radioButtonValue))
                            {
                                htmlNode.SetAttributeValue("checked", "checked");
                                marked = true;
                            }
                        }
                        else if (i > radioButtonGroupPosition)
                        {
                            break;
                        }
                    }
                }
            }
            return marked;
        }

        /// <summary>
        /// Affects every radio with this name anywhere in the list. A position out of range leaves
        /// the whole group unchecked. Returns true when a button was checked.
        /// </summary>
        public bool MarkRadioButton(string radioButtonName, int radioButtonPosition)
        {
            var marked = false;
            var j = 0;
            foreach (var htmlNode in childNodes)
            {
                if (htmlNode.Name == "input")
                {
                    var typeAttribute = htmlNode.Attributes["type"];
                    var nameAttribute = htmlNode.Attributes["name"];
                    if (nameAttribute != null && typeAttribute != null && typeAttribute.Value == "radio" && nameAttribute.Value == radioButtonName)
                    {
                        markedNames.Add(nameAttribute.Value);
                        htmlNode.Attributes.Remove("checked");
                        // Position counts only the radios with this name, in list order, even when
                        // other inputs sit between them.
                        if (j == radioButtonPosition)
                        {
                            htmlNode.SetAttributeValue("checked", "checked");
                            marked = true;
                        }
                        j++;
                    }
                }
            }
            return marked;
        }

        /// <summary>
        /// Clears all buttons of the name and checks each one whose value matches, so duplicates
        /// end up checked together. Returns true when a button was checked.
        /// </summary>
        public bool MarkRadioButton(string radioButtonName, string radioButtonValue)
        {
            var marked = false;
            foreach (var htmlNode in childNodes)
            {
                if (htmlNode.Name == "input")
                {
                    var typeAttribute = htmlNode.Attributes["type"];
                    var nameAttribute = htmlNode.Attributes["name"];
                    var valueAttribute = htmlNode.Attributes["value"];
                    if (nameAttribute != null && typeAttribute != null && typeAttribute.Value == "radio" && nameAttribute.Value == radioButtonName)
                    {
                        markedNames.Add(nameAttribute.Value);
                        htmlNode.Attributes.Remove("checked");
                        // A null value matches only buttons without a value attribute, while ""
                        // matches value="".
                        if ((valueAttribute == null && radioButtonValue == null) || (valueAttribute != null && valueAttribute.Value == radioButtonValue))
                        {
                            htmlNode.SetAttributeValue("checked", "checked");
                            marked = true;
                        }
                    }
                }
            }
            return marked;
        }

        /// <summary>
        /// Sends with the first named input of type "submit".
        /// </summary>
        public void Submit()
        {
            Submit(0);
        }

        /// <summary>
        /// Matches on the button's value attribute, not its name. A button without a value matches
        /// "" and is then sent as "Submit". Every matching named button is written, and a later one
        /// with the same name overwrites the earlier entry. The form is submitted even if nothing
        /// matched, in which case no button entry is added.
        /// </summary>
        public void Submit(string buttonName)
        {
            foreach (var htmlNode in childNodes)
            {
                if (htmlNode.Name == "input")
                {
                    var typeAttribute = htmlNode.Attributes["type"];
                    var valueAttribute = htmlNode.Attributes["value"];
                    var nameAttribute = htmlNode.Attributes["name"];
                    var value = string.Empty;
                    if (valueAttribute != null)
                    {
                        value = valueAttribute.Value;
                    }
                    if (typeAttribute != null && nameAttribute != null && !string.IsNullOrEmpty(nameAttribute.Value) && typeAttribute.Value == "submit" && value == buttonName)
                    {
                        if (string.IsNullOrEmpty(value))
                        {
                            value = "Submit";
                        }
                        query.Set(WebUtility.HtmlDecode(nameAttribute.Value), WebUtility.HtmlDecode(value));
                    }
                }
            }
            SubmitToBrowser();
        }

        /// <summary>
        /// Position is zero-based and counts only named inputs of type "submit"; button elements
        /// are not considered. A position past the last button sends the form without a button
        /// entry.
        /// </summary>
        public void Submit(int buttonPosition)
        {
            var i = 0;
            foreach (var htmlNode in childNodes)
            {
                if (htmlNode.Name == "input")
                {
                    var typeAttribute = htmlNode.Attributes["type"];
                    var valueAttribute = htmlNode.Attributes["value"];
                    var nameAttribute = htmlNode.Attributes["name"];
                    var value = string.Empty;
                    if (valueAttribute != null)
                    {
                        value = valueAttribute.Value;
                    }
                    if (typeAttribute != null && nameAttribute != null && !string.IsNullOrEmpty(nameAttribute.Value) && typeAttribute.Value == "submit")
                    {
                        if (buttonPosition == i)
                        {
                            if (string.IsNullOrEmpty(value))
                            {
                                value = "Submit";
                            }
                            // Set in the shared query, so a repeated submit sends the button once.
                            query.Set(WebUtility.HtmlDecode(nameAttribute.Value), WebUtility.HtmlDecode(value));
                            break;
                        }
                        i++;
                    }
                }
            }
            SubmitToBrowser();
        }

        /// <summary>
        /// Gives the form node's markup, then each collected input, button, select and textarea,
        /// then a closing tag. Other elements between the fields are left out.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendLine(node.OuterHtml);
            foreach (var htmlNode in childNodes)
            {
                if (htmlNode.Name == "input" || htmlNode.Name == "button" || htmlNode.Name == "select" || htmlNode.Name == "textarea")
                {
                    sb.AppendLine(htmlNode.OuterHtml);
                }
            }
            sb.AppendLine("</form>");
            return sb.ToString();
        }

        /// <summary>
        /// Mirrors what a browser sends: text-like fields (any type but the buttons, file, checkbox
        /// and radio, in any case) and textareas always; checkbox and radio only when checked,
        /// defaulting to "on" without a value; image buttons as zeroed .x and .y coordinates. An
        /// input with no type is sent as text.
        /// </summary>
        private NameValueCollection CreateQuery()
        {
            // Reads the nodes as they are at call time. It runs at construction and again inside
            // SubmitToBrowser, so checked attributes set by the Mark methods show up on the second
            // run.
            var nvc = new NameValueCollection();
            foreach (var htmlNode in childNodes)
            {
                if (htmlNode.Name == "input")
                {
                    var typeAttribute = htmlNode.Attributes["type"];
                    var valueAttribute = htmlNode.Attributes["value"];
                    var nameAttribute = htmlNode.Attributes["name"];
                    var value = string.Empty;
                    if (valueAttribute != null)
                    {
                        value = WebUtility.HtmlDecode(valueAttribute.Value);
                    }
                    // Inputs with a missing or empty name are skipped entirely, whatever their
                    // type.
                    if (nameAttribute != null && !string.IsNullOrEmpty(nameAttribute.Value))
                    {
                        nameAttribute.Value = WebUtility.HtmlDecode(nameAttribute.Value);
                        if (typeAttribute != null)
                        {
                            // Lower-cased and written back like the name, so Mark and Submit find
                            // the type too.
                            typeAttribute.Value = typeAttribute.Value.ToLowerInvariant();
                            if (!NotSentAsText.Contains(typeAttribute.Value))
                            {
                                nvc.Add(nameAttribute.Value, value);
                            }
                            else if (typeAttribute.Value == "checkbox" || typeAttribute.Value == "radio")
                            {
                                var checkedAttribute = htmlNode.Attributes["checked"];
                                // A checked box with value="" sends "", not "on"; "on" is used
                                // only when the value attribute is absent.
                                if (checkedAttribute != null && valueAttribute != null)
                                {
                                    nvc.Add(nameAttribute.Value, value);
                                }
                                else if (checkedAttribute != null)
                                {
                                    nvc.Add(nameAttribute.Value, "on");
                                }
                            }
                            else if (typeAttribute.Value == "image")
                            {
                                nvc.Add(nameAttribute.Value + ".x", "0");
                                nvc.Add(nameAttribute.Value + ".y", "0");
                            }
                        }
                        else
                        {
                            nvc.Add(nameAttribute.Value, value);
                        }
                    }
                }
                else if (htmlNode.Name == "textarea" && htmlNode.Attributes["name"] != null)
                {
                    // The textarea's inner text is decoded and sent, even when it is empty.
                    nvc.Add(WebUtility.HtmlDecode(htmlNode.Attributes["name"].Value), WebUtility.HtmlDecode(htmlNode.InnerText));
                }
                else if (htmlNode.Name == "select")
                {
                    var nameAttribute = htmlNode.Attributes["name"];
                    if (nameAttribute != null)
                    {
                        // Any selected attribute counts, a bare one too; without one the first
                        // option with a value is sent.
                        var option = htmlNode.SelectSingleNode("child::option[@selected]");
                        if (option == null)
                        {
                            // For example, select s with options A (no value) and B (value "b")
                            // and nothing selected sends s=b.
                            option = htmlNode.SelectSingleNode("child::option[@value]");
                        }
                        if (option == null)
                        {
                            // A select with no usable option still sends its name with an empty
                            // value.
                            nvc.Add(WebUtility.HtmlDecode(nameAttribute.Value), string.Empty);
                        }
                        else
                        {
                            var optionValue = option.Attributes["value"];
                            // An option picked without a value attribute sends its inner text
                            // instead.
                            nvc.Add(WebUtility.HtmlDecode(nameAttribute.Value), WebUtility.HtmlDecode(optionValue != null ? optionValue.Value : option.InnerText));
                        }
                    }
                }
            }
            return nvc;
        }

        private void SubmitToBrowser()
        {
            // Checkboxes and radio groups that a Mark call changed are sent as they are marked now,
            // the other fields as the query holds them, in page order.
            var current = CreateQuery();
            var sent = new NameValueCollection();
            // Union keeps the rebuilt query's names first, then any names only the stored query
            // has, such as a submit button or caller additions, in their own order.
            foreach (var name in current.AllKeys.Union(query.AllKeys))
            {
                // GetValues gives null when the chosen source has no entry for the name, for
                // example a marked radio group with nothing checked, and the name is then dropped.
                foreach (var value in (markedNames.Contains(name) ? current : query).GetValues(name) ?? new string[0])
                {
                    sent.Add(name, value);
                }
            }
            // Cleared and refilled rather than replaced, so the readonly field and the Query
            // property keep the same instance and afterwards show what was sent.
            query.Clear();
            query.Add(sent);
            if (EncodingType == WebFormEncodingType.Multipart)
            {
                var fileList = new List<WebFormFile>();
                foreach (var htmlNode in childNodes)
                {
                    if (htmlNode.Name == "input")
                    {
                        var typeAttribute = htmlNode.Attributes["type"];
                        var nameAttribute = htmlNode.Attributes["name"];
                        // The query's value for the name is passed to WebFormFile; a
                        // NameValueCollection joins several values for one name with commas.
                        if (typeAttribute != null && nameAttribute != null && !string.IsNullOrEmpty(nameAttribute.Value) && typeAttribute.Value == "file" && query[nameAttribute.Value] != null)
                        {
                            fileList.Add(new WebFormFile(nameAttribute.Value, query[nameAttribute.Value]));
                            // Removed so the file field is not also posted as a plain value.
                            query.Remove(nameAttribute.Value);
                        }
                    }
                }
                browser.MultipartPost(Action, query, fileList);
            }
            else
            {
                browser.Navigate(Action, query, Method);
            }
        }
    }
}
