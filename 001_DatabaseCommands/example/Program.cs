using System;
using System.Collections.Generic;
using DatabaseCommands;
using UBotPlugin;

// Plays the studio: "connect to database" holding "query" and "query with results", then prints the table.
// Usage: DatabaseCommandsExample.exe "<connection url>" "<statement>" "<select>"
class Program
{
    static int Main(string[] args)
    {
        // Exactly three arguments are required. Exit codes are 2 for wrong usage, 1 when a step
        // throws, and 0 after the table is printed.
        if (args.Length != 3)
        {
            Console.Error.WriteLine("usage: DatabaseCommandsExample.exe <connection url> <statement> <select>");
            return 2;
        }
        var studio = new StudioStandIn();
        try
        {
            // Both query steps are nested in the connection step, so they run while its connection
            // is open. Run on their own, they throw (see CommandTests).
            studio.Run(new ScriptStep(new DatabaseConnectionCommand(), new Dictionary<string, string> { { "Connection Url", args[0] } },
                new ScriptStep(new QueryCommand(), new Dictionary<string, string> { { "Query", args[1] } }),
                new ScriptStep(new QueryWithResultsCommand(), new Dictionary<string, string> { { "Query", args[2] }, { "Table", "results" } })));
        }
        catch (Exception e)
        {
            // The innermost exception's message is printed, so a database error wrapped by the
            // studio shows its own text.
            Console.Error.WriteLine(e.GetBaseException().Message);
            return 1;
        }
        var table = studio.Tables["results"];
        // Dimension 0 is rows and dimension 1 is columns. Each row prints as one tab-separated
        // line.
        for (var row = 0; row < table.GetLength(0); row++)
        {
            var cells = new string[table.GetLength(1)];
            for (var column = 0; column < cells.Length; column++)
            {
                cells[column] = table[row, column];
            }
            Console.WriteLine(string.Join("\t", cells));
        }
        return 0;
    }
}
