using System;
using System.Collections.Generic;
using DatabaseCommands;
using UBotPlugin;
using Xunit;

public class CommandTests
{
    // The setting: DBCOMMANDS_TEST_URL, else the database and user that .ci/run creates.
    static readonly string Url = Environment.GetEnvironmentVariable("DBCOMMANDS_TEST_URL")
        ?? "server=localhost;uid=dbcommands;pwd=dbcommands;database=dbcommands;pooling=false";

    readonly StudioStandIn studio = new StudioStandIn();

    static ScriptStep Query(string sql)
    {
        return new ScriptStep(new QueryCommand(), new Dictionary<string, string> { { "Query", sql } });
    }

    static ScriptStep Select(string sql, string table)
    {
        return new ScriptStep(new QueryWithResultsCommand(), new Dictionary<string, string> { { "Query", sql }, { "Table", table } });
    }

    void Connect(string url, params ScriptStep[] nested)
    {
        studio.Run(new ScriptStep(new DatabaseConnectionCommand(), new Dictionary<string, string> { { "Connection Url", url } }, nested));
    }

    [Fact]
    public void QueryWritesRowsAndQueryWithResultsReadsThemAsText()
    {
        Connect(Url,
            Query("drop table if exists people; create table people (id int, name varchar(20)); insert into people values (1, 'Ann'), (2, NULL)"),
            Select("select id, name from people order by id", "people"),
            Select("select id from people where id > 5", "none"));

        // A NULL cell comes back as an empty string.
        Assert.Equal(new[,] { { "1", "Ann" }, { "2", "" } }, studio.Tables["people"]);
        // An empty result still keeps its shape: zero rows, one column for the one selected
        // column.
        Assert.Equal(0, studio.Tables["none"].GetLength(0));
        Assert.Equal(1, studio.Tables["none"].GetLength(1));
    }

    [Fact]
    public void CommandsOutsideConnectToDatabaseFail()
    {
        // Outside a connection step, both commands throw NullReferenceException and set no table.
        Assert.Throws<NullReferenceException>(() => studio.Run(Query("select 1")));
        Assert.Throws<NullReferenceException>(() => studio.Run(Select("select 1", "t")));
        Assert.Empty(studio.Tables);
    }

    [Fact]
    public void FailedConnectionLeavesTheTableUnset()
    {
        // Prefixing the password keeps the URL valid. For example, pwd=dbcommands becomes
        // pwd=wrongdbcommands.
        var wrongPassword = Url.Replace("pwd=", "pwd=wrong");
        var error = Assert.ThrowsAny<Exception>(() => Connect(wrongPassword, Select("select 1", "t")));
        Assert.Contains("Access denied", error.Message);
        // The connection fails first, so the nested select never runs and no table is set.
        Assert.Empty(studio.Tables);
    }
}
