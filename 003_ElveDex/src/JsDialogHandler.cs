/*
 * Answers every JavaScript dialog automatically, so no dialog is shown and pages never wait on a
 * user. Each method returns true to report the dialog as handled. Alerts are dismissed, confirms
 * and before-unload prompts answer yes, and prompts return an empty string.
 */
using CefSharp;

namespace ElveDex
{
    class JsDialogHandler : IJsDialogHandler
    {

        #region IJsDialogHandler Members

        public bool OnJSAlert(IWebBrowser browser, string url, string message)
        {
            return true;
        }

        public bool OnJSBeforeUnload(IWebBrowser browser, string message, bool isReload, out bool allowUnload)
        {
            allowUnload = true;
            return true;
        }

        public bool OnJSConfirm(IWebBrowser browser, string url, string message, out bool retval)
        {
            // Setting retval to true answers the confirm as OK.
            retval = true;
            return true;
        }

        public bool OnJSPrompt(IWebBrowser browser, string url, string message, string defaultValue, out bool retval, out string result)
        {
            result = "";
            retval = true;
            return true;
        }

        public bool OnJSDialog(IWebBrowser browserControl, IBrowser browser, string originUrl, string acceptLang, CefJsDialogType dialogType, string messageText, string defaultPromptText, IJsDialogCallback callback, ref bool suppressMessage)
        {
            // Continue(true) accepts the dialog at once, and the using block disposes the callback
            // after it is answered.
            using (callback)
            {
                callback.Continue(true);
            }
            return true;
        }

        public bool OnJSBeforeUnload(IWebBrowser browserControl, IBrowser browser, string message, bool isReload, IJsDialogCallback callback)
        {
            using (callback)
            {
                callback.Continue(true);
            }
            return true;
        }

        /// <summary>
        /// No dialog state is kept, so reset and close need no action.
        /// </summary>
        public void OnResetDialogState(IWebBrowser browserControl, IBrowser browser)
        {
        }

        public void OnDialogClosed(IWebBrowser browserControl, IBrowser browser)
        {
        }

        public bool OnJSDialog(IWebBrowser browserControl, IBrowser browser, string originUrl, CefJsDialogType dialogType, string messageText, string defaultPromptText, IJsDialogCallback callback, ref bool suppressMessage)
        {
            using (callback)
            {
                callback.Continue(true);
            }
            return true;
        }


        #endregion
    }
}
