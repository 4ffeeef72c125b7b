/*
 * Pairs the connection dialog with the connect command. The window is created once per wizard, and
 * WizardValues reads the window's built connection string on each access, under the key the
 * command's Execute looks up.
 */
using System.Collections.Generic;
using System.Windows;
using UBotPlugin;

namespace DatabaseCommands
{
    public class DatabaseConnectionCommandWizard : IWizard
    {
        private DatabaseConnectionWindow _wizardWindow = new DatabaseConnectionWindow();

        public Dictionary<string, string> WizardValues
        {
            get
            {
                var parameters = new Dictionary<string, string>();
                parameters["Connection Url"] = _wizardWindow.sqlConnectionString;
                return parameters;
            }
        }

        public Window WizardWindow
        {
            get { return _wizardWindow; }
        }
    }
}
