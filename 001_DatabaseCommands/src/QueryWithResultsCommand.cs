/*
 * Runs a query inside a connect-to-database container and writes its result set into a host table.
 * Execute reads the connection string from the enclosing DatabaseConnectionCommand and uses one
 * provider factory for both the connection and the data adapter. It fills a DataTable, then copies
 * it cell by cell into a string grid for SetTable. The connection is closed in finally whether or
 * not the query succeeds.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using UBotPlugin;

namespace DatabaseCommands
{
    public class QueryWithResultsCommand : IUBotCommand, IWizardEnabled
    {
        private List<UBotParameterDefinition> _parameters = new List<UBotParameterDefinition>()
        {
            new UBotParameterDefinition("Query", UBotType.Text),
            new UBotParameterDefinition("Table", UBotType.Table)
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
            get { return "query with results"; }
        }

        public bool IsContainer
        {
            get { return false; }
        }

        public void Execute(IUBotStudio ubotStudio, Dictionary<string, string> parameters)
        {
            var connectCommand = (DatabaseConnectionCommand)ubotStudio.ContainerParent;
            var connectionUrl = connectCommand.connectionUrl;
            DbConnection conn = null;
            try
            {
                var factory = DbUtils.getDbProviderFactory("mysql");
                conn = DbUtils.getConnection(factory, connectionUrl);
                var comm = conn.CreateCommand();
                comm.CommandText = parameters["Query"];

                // Taking the adapter from the same factory keeps it on the provider of the command
                // it runs; because the connection is already open, Fill leaves it open for the
                // close below.
                var adapter = factory.CreateDataAdapter();
                adapter.SelectCommand = comm;

                var resultTable = new System.Data.DataTable();
                adapter.Fill(resultTable);

                var rowCount = resultTable.Rows.Count;
                var columnCount = resultTable.Columns.Count;

                var rowIndex = 0;
                // Indexed by row, then column: 2 rows of 3 columns give a [2,3] array with the
                // cell at row 1, column 2 in output[1,2]. An empty result gives zero rows but
                // keeps the column count.
                var output = new string[rowCount, columnCount];

                foreach (DataRow row in resultTable.Rows)
                {
                    var columnIndex = 0;
                    foreach (DataColumn col in resultTable.Columns)
                    {
                        // ToString turns DBNull into an empty string and formats other values with
                        // the current culture.
                        output[rowIndex, columnIndex++] = row[col].ToString();
                    }
                    rowIndex++;
                }

                ubotStudio.SetTable(parameters["Table"], output);
            }
            finally
            {
                DbUtils.close(conn);
            }
        }

        public IWizard GenerateWizard()
        {
            return new QueryWithResultsCommandWizard();
        }

        public UBotVersion UBotVersion
        {
            get { return UBotVersion.V1; }
        }
    }
}
