
/*
 * Receives calls from the page hosted in the browser and passes them on to the host program's
 * command queues. Each forwarded message is either tagged with this object's browser or sent
 * untagged. DomReady sets the browser's ready flag before it queues "dom_became_ready".
 */
namespace ElveDex
{
    class BoundObject
    {
        private ChromiumWebBrowser browser;
        public ChromiumWebBrowser MyBrowser
        {
            get
            {
                return browser;
            }
            set
            {
                browser = value;
            }
        }

        public BoundObject(ChromiumWebBrowser browser)
        {
            MyBrowser = browser;
        }

        public void LogText(string input)
        {
        }

        public void SendBrowserMessage(string name, object[] args)
        {
            Program.AddBrowserCommand(name, MyBrowser, args);
        }

        public void SendMessage(string name, object[] args)
        {
            Program.AddCommand(name, args);
        }

        public void DomReady()
        {
            MyBrowser.DomReady = true;

            Program.LogText("dom ready via bound object");

            // The flag is already set when this command is queued, so whatever handles it sees
            // DomReady as true.
            Program.AddBrowserCommand("dom_became_ready", MyBrowser, new object[] { });
        }

        public void SetElementInfo(object elementInfo)
        {
            // The handler must be a FileDialogHandler; otherwise the cast gives null and the next
            // line throws.
            FileDialogHandler dialog = MyBrowser.DialogHandler as FileDialogHandler;

            dialog.ElementInfo = elementInfo;
            dialog.ReceivedJs = true;
        }
    }
}
