/*
 * Backs the query command's editor dialog. WizardValues reads the editor text on each access and
 * returns it under the Query key the command looks up.
 */
using System.Collections.Generic;
using System.Windows;
using UBotPlugin;

namespace DatabaseCommands
{
    public class QueryCommandWizard : IWizard
    {
        private QueryWindow _wizardWindow = new QueryWindow();

        public Dictionary<string, string> WizardValues
        {
            get
            {
                var parameters = new Dictionary<string, string>();
                parameters["Query"] = _wizardWindow.textEditor.Text;
                return parameters;
            }
        }

        public Window WizardWindow
        {
            get { return _wizardWindow; }
        }
    }
}
