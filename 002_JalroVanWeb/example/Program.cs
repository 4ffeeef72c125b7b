using System;
using JalroVan.Web;

// Loads a page, prints its forms, sets name=value fields on the first form (checking a checkbox of that name,
// choosing a radio button of that value), submits it and prints the response.
// Usage: JalroVanWebExample.exe <url> [name=value ...]
class Program
{
    static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: JalroVanWebExample.exe <url> [name=value ...]");
            return 2;
        }
        var browser = new HttpBrowser();
        var page = browser.Navigate(new Uri(args[0]), null, WebFormMethod.Get).Page;
        foreach (var form in page.Forms)
        {
            Console.WriteLine("form {0}: {1} {2} {3}", form.Id ?? form.Name, form.Method, form.EncodingType, form.Action);
            foreach (string name in form.Query)
            {
                Console.WriteLine("  {0} = {1}", name, form.Query[name]);
            }
        }
        if (page.Forms.Count == 0)
        {
            return 1;
        }
        var first = page.Forms[0];
        for (var i = 1; i < args.Length; i++)
        {
            // A checkbox of that name is checked and a radio button of that value chosen; any
            // other field is set.
            var pair = args[i].Split(new[] { '=' }, 2);
            var value = pair.Length > 1 ? pair[1] : string.Empty;
            if (!first.MarkCheckBox(pair[0]) && !first.MarkRadioButton(pair[0], value))
            {
                first.Query[pair[0]] = value;
            }
        }
        first.Submit();
        Console.WriteLine("{0} {1}", (int) browser.Response.StatusCode, browser.Response.StatusDescription);
        Console.WriteLine(browser.Response.Page);
        return 0;
    }
}
