/*
 * Backs the query-with-results dialog with its own QueryWindow. WizardValues fills only the Query
 * entry, reading the editor text on each access.
 */
using System.Collections.Generic;
using System.Windows;
using UBotPlugin;

namespace DatabaseCommands
{
    public class QueryWithResultsCommandWizard : IWizard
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
