/*
 * A container command that takes a connection string as its one parameter, stores it on itself and
 * then runs the commands nested inside it. The query commands nested in it reach this instance
 * through their container parent and read connectionUrl. The value is therefore set before the
 * nested commands run, and each new execution overwrites it.
 */
using System.Collections.Generic;
using UBotPlugin;

namespace DatabaseCommands
{
    public class DatabaseConnectionCommand : IUBotCommand, IWizardEnabled
    {
        public string connectionUrl { get; set; }

        public const string DATABASE_FACTORY = "mysql";

        public IEnumerable<UBotParameterDefinition> ParameterDefinitions
        {
            get { return _parameters; }
        }

        private List<UBotParameterDefinition> _parameters = new List<UBotParameterDefinition>()
        {
            new UBotParameterDefinition("Connection Url", UBotType.Text)
        };


        public string Category
        {
            get { return "Database Commands"; }
        }

        public string CommandName
        {
            get { return "connect to database"; }
        }

        public bool IsContainer
        {
            get { return true; }
        }

        public void Execute(IUBotStudio ubotStudio, Dictionary<string, string> parameters)
        {
            // The key must match the parameter definition and the wizard's WizardValues key, or
            // the dictionary lookup throws KeyNotFoundException.
            connectionUrl = parameters["Connection Url"];
            ubotStudio.RunContainerCommands();
        }

        public IWizard GenerateWizard()
        {
            return new DatabaseConnectionCommandWizard();
        }

        public UBotVersion UBotVersion
        {
            get { return UBotVersion.V1; }
        }
    }
}
