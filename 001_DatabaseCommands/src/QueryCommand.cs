/*
 * Runs one SQL statement inside a connect-to-database container without returning its results.
 * Execute takes the connection string from the enclosing DatabaseConnectionCommand and opens a new
 * connection for this one statement. It closes that connection in finally, so an error from
 * connecting or executing reaches the host after the connection is released.
 */
using System.Collections.Generic;
using System.Data.Common;
using UBotPlugin;

namespace DatabaseCommands
{
    public class QueryCommand : IUBotCommand, IWizardEnabled
    {
        private List<UBotParameterDefinition> _parameters = new List<UBotParameterDefinition>()
        {
            new UBotParameterDefinition("Query", UBotType.Text)
        };

        public IEnumerable<UBotParameterDefinition> ParameterDefinitions
        {
            get { return _parameters; }
        }

        public string Category
        {
            get { return "Database Commands"; }
        }

        public string CommandName
        {
            get { return "query"; }
        }

        public bool IsContainer
        {
            get { return false; }
        }

        public void Execute(IUBotStudio ubotStudio, Dictionary<string, string> parameters)
        {
            // The cast throws InvalidCastException when the command is nested in another kind of
            // container.
            var connectCommand = (DatabaseConnectionCommand) ubotStudio.ContainerParent;
            var connectionUrl = connectCommand.connectionUrl;
            DbConnection conn = null;
            try
            {
                conn = DbUtils.getConnection("mysql", connectionUrl);

                var cmd = conn.CreateCommand();
                // The key matches the parameter definition and the value QueryCommandWizard
                // supplies.
                cmd.CommandText = parameters["Query"];

                cmd.ExecuteReader();
            }
            finally
            {
                DbUtils.close(conn);
            }           
        }

        public IWizard GenerateWizard()
        {
            return new QueryCommandWizard();
        }

        public UBotVersion UBotVersion
        {
            get { return UBotVersion.V1; }
        }
    }
}
