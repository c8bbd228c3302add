/*
 * Pins down, through the real SqlClient, what DASqlCommand and DAStoreProcedure return: their
 * status codes, how each DataType spelling and an empty or NULL value is sent, which returned
 * column each value method reads, and what a failed call inside a transaction leaves in the data.
 * Each test starts from a person table holding Ann (id 1, born 2001-02-03) and Bob (id 2, no birth
 * date), plus three procedures. Parameters builds parameter tables from flat triples, and People
 * renders the whole table as one string so that a full state can be compared in a single assert.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

/// <summary>
/// Runs the library as a caller does, against the SQL Server stand-in of stubs/ started on a free
/// port with a new SQLite file for each test.
/// </summary>
public class BackEndTests
{
    readonly DASqlCommand sql = new DASqlCommand();
    readonly DAStoreProcedure sp = new DAStoreProcedure();
    readonly string connStr;

    public BackEndTests()
    {
        int port = new TdsServer(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db")).Start(0);
        connStr = "Data Source=tcp:127.0.0.1," + port + ";User ID=sa;Password=any;Connect Timeout=5";
        sql.UpdateBySqlCommand(connStr, "CREATE TABLE person (id INTEGER PRIMARY KEY, name TEXT NOT NULL, born TEXT)");
        // SQLite makes an INTEGER PRIMARY KEY the rowid, so Ann gets id 1 and Bob id 2, and the
        // next insert gets 3, which the id checks rely on.
        sql.UpdateBySqlCommand(connStr, "INSERT INTO person (name, born) VALUES ('Ann', '2001-02-03'), ('Bob', NULL)");
        sql.UpdateBySqlCommand(connStr, "CREATE PROCEDURE add_person @name nvarchar(50), @born date AS INSERT INTO person (name, born) VALUES (@name, @born)");
        sql.UpdateBySqlCommand(connStr, "CREATE PROCEDURE set_born @name nvarchar(50), @born date AS UPDATE person SET born = @born WHERE name = @name");
        // echo returns the value it received and whether it arrived as NULL, the latter as
        // SQLite's integer 0 or 1; the tests on how values are sent read it.
        sql.UpdateBySqlCommand(connStr, "CREATE PROCEDURE echo @value nvarchar(50) AS SELECT @value AS value, @value IS NULL AS missing");
    }

    /// <summary>
    /// Reads the arguments as name, value, DataType triples; no arguments gives an empty table, and
    /// a count that is not a multiple of three throws IndexOutOfRangeException.
    /// </summary>
    DataTable Parameters(params string[] parameterValueType)
    {
        DataTable table = sp.fn_CreateParameterTable();
        for (int i = 0; i < parameterValueType.Length; i += 3)
            sp.fn_CreateParameterrRow(table, parameterValueType[i], parameterValueType[i + 1], parameterValueType[i + 2]);
        return table;
    }

    /// <summary>
    /// A NULL born prints as nothing after the space, so Bob shows as "Bob ".
    /// </summary>
    string People() =>
        string.Join(",", sql.GetDTBySqlCommand(connStr, "SELECT name, born FROM person ORDER BY id").Rows.Cast<DataRow>().Select(row => row["name"] + " " + row["born"]));

    [Fact]
    public void CheckConnection_AnswersWhenTheServerDoes()
    {
        // The two classes report success with different codes, 01 and 1, but with the same message
        // text.
        Assert.Equal(new[] { "01", "檢查連線成功" }, sql.checkConnection(connStr));
        Assert.Equal(new[] { "1", "檢查連線成功" }, sp.checkConnection(connStr));
    }

    [Fact]
    public void CheckConnection_GivesTheErrorWhenNothingListens()
    {
        // Binding port 0 and stopping at once yields a port on which nothing then listens, so the
        // connection attempt is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        string nowhere = "Data Source=tcp:127.0.0.1," + port + ";User ID=sa;Password=any;Connect Timeout=5";

        string[] fromSqlCommand = sql.checkConnection(nowhere);
        string[] fromStoreProcedure = sp.checkConnection(nowhere);

        // The failure codes differ, 99 and 0, while both classes return the same error text, which
        // mentions the connection.
        Assert.Equal("99", fromSqlCommand[0]);
        Assert.Equal("0", fromStoreProcedure[0]);
        Assert.Contains("connection", fromSqlCommand[1]);
        Assert.Equal(fromSqlCommand[1], fromStoreProcedure[1]);
    }

    [Fact]
    public void GetDTBySqlCommand_ReturnsTheRows()
    {
        DataTable people = sql.GetDTBySqlCommand(connStr, "SELECT id, name FROM person WHERE born IS NOT NULL");

        Assert.Equal(1L, Assert.Single(people.Rows.Cast<DataRow>())["id"]);
        Assert.Equal("Ann", people.Rows[0]["name"]);
    }

    [Fact]
    public void GetDTBySqlCommand_ThrowsOnBadSql()
    {
        Assert.Throws<SqlException>(() => sql.GetDTBySqlCommand(connStr, "SELECT FROM nowhere"));
    }

    [Fact]
    public void UpdateBySqlCommand_ReturnsTheRowsChanged()
    {
        // The update has no WHERE, so both seeded rows change and 2 is returned.
        Assert.Equal(2, sql.UpdateBySqlCommand(connStr, "UPDATE person SET born = '1999-12-31'"));
        Assert.Equal("Ann 1999-12-31,Bob 1999-12-31", People());
    }

    [Fact]
    public void CreateParameterTable_HoldsTheRowsAdded()
    {
        DataTable parameters = Parameters("@name", "Ann", "NVarChar");

        Assert.Equal("ParameterList", parameters.TableName);
        Assert.Equal(new[] { "Parameter", "Value", "DataType" }, parameters.Columns.Cast<DataColumn>().Select(column => column.ColumnName));
        Assert.Equal(new object[] { "@name", "Ann", "NVarChar" }, Assert.Single(parameters.Rows.Cast<DataRow>()).ItemArray);
    }

    [Fact]
    public void GetDTBySP_SendsDatesAsDatesAndAllowsNoParameters()
    {
        sql.UpdateBySqlCommand(connStr, "CREATE PROCEDURE find @name nvarchar(50), @day date, @at datetime AS SELECT name, @day AS day, @at AS at FROM person WHERE name = @name");
        sql.UpdateBySqlCommand(connStr, "CREATE PROCEDURE everyone AS SELECT name FROM person");

        DataRow found = Assert.Single(sp.GetDTBySP(connStr, "find", Parameters("@name", "Ann", "NVarChar", "@day", "2024-1-2", "Date", "@at", "2024-01-02 03:04:05", "DateTime")).Rows.Cast<DataRow>());

        Assert.Equal(new object[] { "Ann", "2024-01-02", "2024-01-02 03:04:05.000" }, found.ItemArray);
        // A null parameter table runs the procedure with no parameters, and both people are
        // returned.
        Assert.Equal(2, sp.GetDTBySP(connStr, "everyone", null).Rows.Count);
    }

    [Fact]
    public void DataType_InAnotherCase_IsSentAsTextButByUpdateBySP()
    {
        // Lower-case date is not recognised by GetDTBySP, so the value is sent as text and echoed
        // unchanged, whereas UpdateBySP accepts that spelling.
        Assert.Equal("2024-1-2", sp.GetDTBySP(connStr, "echo", Parameters("@value", "2024-1-2", "date")).Rows[0]["value"]);
    }

    [Fact]
    public void GetValueBySP_ReturnsTheTextOutput()
    {
        sql.UpdateBySqlCommand(connStr, "CREATE PROCEDURE greet @name nvarchar(50), @RETURN_VALUE nvarchar(50) OUTPUT AS SELECT 'Hello ' || @name AS RETURN_VALUE");

        Assert.Equal("Hello Ann", sp.GetValueBySP(connStr, "greet", Parameters("@name", "Ann", "NVarChar")));
    }

    [Fact]
    public void EmptyValue_IsNullForGetValueBySP_ButEmptyTextForGetDTBySP()
    {
        sql.UpdateBySqlCommand(connStr, "CREATE PROCEDURE is_null @value nvarchar(50) AS SELECT CASE WHEN @value IS NULL THEN 'NULL' ELSE 'text' END AS RETURN_VALUE");

        // An empty value reaches the procedure as NULL through GetValueBySP, yet as empty text
        // through GetDTBySP, which echo reports with missing = 0.
        Assert.Equal("NULL", sp.GetValueBySP(connStr, "is_null", Parameters("@value", "", "NVarChar")));
        Assert.Equal(0L, sp.GetDTBySP(connStr, "echo", Parameters("@value", "", "NVarChar")).Rows[0]["missing"]);
    }

    [Fact]
    public void GetValueIdentityBySP_ReturnsTheNumberOutput()
    {
        sql.UpdateBySqlCommand(connStr, "CREATE PROCEDURE count_people AS SELECT count(*) AS RETURN_VALUE, max(id) AS RETURN_IDENTITY FROM person");

        // The count, 2, comes back as the text "2".
        Assert.Equal("2", sp.GetValueIdentityBySP(connStr, "count_people", null));
    }

    [Fact]
    public void InsertBySP_ReturnsTheRowsAdded()
    {
        Assert.Equal(1, sp.InsertBySP(connStr, "add_person", Parameters("@name", "Cy", "NVarChar", "@born", "2020-05-06", "Date")));
        Assert.Equal("Ann 2001-02-03,Bob ,Cy 2020-05-06", People());
    }

    [Fact]
    public void InsertBySPGetIdx_ReturnsTheNewIndex()
    {
        sql.UpdateBySqlCommand(connStr, "CREATE PROCEDURE add_person_idx @name nvarchar(50) AS INSERT INTO person (name) VALUES (@name); SELECT last_insert_rowid() AS ReturnValue");

        // The new row gets rowid 3, which the procedure returns in its ReturnValue column.
        Assert.Equal(3, sp.InsertBySPGetIdx(connStr, "add_person_idx", Parameters("@name", "Cy", "NVarChar")));
        Assert.Equal("Ann 2001-02-03,Bob ,Cy ", People());
    }

    [Fact]
    public void UpdateBySP_MatchesDataTypeInAnyCaseAndSendsNullForNULL()
    {
        Assert.Equal(1, sp.UpdateBySP(connStr, "set_born", Parameters("@name", "Bob", "NVarChar", "@born", "2024-1-2", "date")));
        // DataType NULL sends NULL whatever the value, clearing Ann's birth date, while lower-case
        // date is still sent as a date and stored as 2024-01-02.
        Assert.Equal(1, sp.UpdateBySP(connStr, "set_born", Parameters("@name", "Ann", "NVarChar", "@born", "2024-1-2", "NULL")));
        Assert.Equal("Ann ,Bob 2024-01-02", People());
    }

    [Fact]
    public void UpdateBySP_GetMessage_ReturnsTheMessageColumn()
    {
        sql.UpdateBySqlCommand(connStr, "CREATE PROCEDURE rename @name nvarchar(50), @new nvarchar(50) AS UPDATE person SET name = @new WHERE name = @name; SELECT 'renamed ' || changes() AS MESSAGE");

        // changes() counts the one renamed row, and the method returns the MESSAGE column as text.
        Assert.Equal("renamed 1", sp.UpdateBySP_GetMessage(connStr, "rename", Parameters("@name", "Bob", "NVarChar", "@new", "Rob", "NVarChar")));
        Assert.Equal("Ann 2001-02-03,Rob ", People());
    }

    [Fact]
    public void Transaction_KeepsTheChangesAfterCommit()
    {
        SqlConnection conn = sp.createConn(connStr);
        SqlTransaction tran = sp.createTran(conn);

        Assert.Equal(1, sp.InsertBySP(conn, "add_person", tran, Parameters("@name", "Cy", "NVarChar", "@born", "2020-05-06", "Date")));
        Assert.Equal(1, sp.UpdateBySP(conn, "set_born", tran, Parameters("@name", "Bob", "NVarChar", "@born", "2021-07-08", "Date")));
        // commitTran and closeConn both report success with 1.
        Assert.Equal(1, sp.commitTran(tran));
        Assert.Equal(1, sp.closeConn(conn));

        Assert.Equal("Ann 2001-02-03,Bob 2021-07-08,Cy 2020-05-06", People());
    }

    [Fact]
    public void Transaction_RollsBackAndClosesWhenACallFails()
    {
        SqlConnection conn = sp.createConn(connStr);
        SqlTransaction tran = sp.createTran(conn);
        Assert.Equal(1, sp.InsertBySP(conn, "add_person", tran, Parameters("@name", "Cy", "NVarChar", "@born", "2020-05-06", "Date")));
        // An unknown procedure makes UpdateBySP return 0, roll back and close the connection, so
        // Cy's insert in the same transaction is undone.
        Assert.Equal(0, sp.UpdateBySP(conn, "no_such_procedure", tran, Parameters()));
        Assert.Equal(ConnectionState.Closed, conn.State);

        conn = sp.createConn(connStr);
        tran = sp.createTran(conn);
        Assert.Equal(1, sp.UpdateBySP(conn, "set_born", tran, Parameters("@name", "Bob", "NVarChar", "@born", "2021-07-08", "Date")));
        // The insert with empty values fails and returns 0, and the rollback also undoes Bob's
        // update made earlier in the same transaction, leaving him without a birth date.
        Assert.Equal(0, sp.InsertBySP(conn, "add_person", tran, Parameters("@name", "", "NVarChar", "@born", "", "Date")));
        Assert.Equal(ConnectionState.Closed, conn.State);

        Assert.Equal("Ann 2001-02-03,Bob ", People());
    }
}
