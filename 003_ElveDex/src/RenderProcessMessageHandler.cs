/*
 * Logs focused DOM node changes to the console and registers a DOMContentLoaded listener for each
 * new JavaScript context.
 */
using CefSharp;

namespace ElveDex
{
    public class RenderProcessMessageHandler : IRenderProcessMessageHandler
    {
        void IRenderProcessMessageHandler.OnFocusedNodeChanged(IWebBrowser browserControl, IBrowser browser, IFrame frame, IDomNode node)
        {
            // A null node means focus has left every element.
            string nodeString = node == null ? "lost focus" : node.ToString();
            System.Console.WriteLine("OnFocusedNodeChanged() - " + nodeString);
        }

        void IRenderProcessMessageHandler.OnContextCreated(IWebBrowser browserControl, IBrowser browser, IFrame frame)
        {
            // Currently CefSharp doesn't provide the JavaScript DomReady event.
            //http://stackoverflow.com/questions/35222614/javascript-domready-event-in-cefsharpnot-callbacks
            //Execute some javascript to achieve this.
            frame.ExecuteJavaScriptAsync(@"document.addEventListener('DOMContentLoaded', function(){ boundObject.domReady(); });");
        }
    }
}
