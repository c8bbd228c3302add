// Example: uses the library against a SQL Server (such as the stand-in of stubs/) whose
// connection string is the one argument.
using System;
using System.Data;

string connStr = args[0];
var sql = new DASqlCommand();
var sp = new DAStoreProcedure();

Console.WriteLine("checkConnection: " + string.Join(" ", sql.checkConnection(connStr)));
sql.UpdateBySqlCommand(connStr, "DROP TABLE IF EXISTS fruit");
sql.UpdateBySqlCommand(connStr, "CREATE TABLE fruit (id INTEGER PRIMARY KEY, name TEXT, picked TEXT)");
// InsertBySPGetIdx reports the ReturnValue column, the new row's id, so on the fresh table apple,
// pear and plum get 1, 2 and 3.
sql.UpdateBySqlCommand(connStr, "CREATE PROCEDURE add_fruit @name nvarchar(50), @picked date AS INSERT INTO fruit (name, picked) VALUES (@name, @picked); SELECT last_insert_rowid() AS ReturnValue");
sql.UpdateBySqlCommand(connStr, "CREATE PROCEDURE list_fruit AS SELECT id, name, picked FROM fruit ORDER BY id");

foreach (var (name, picked) in new[] { ("apple", "2026-09-01"), ("pear", "2026-09-15"), ("plum", "2026-10-02") })
{
    DataTable parameters = sp.fn_CreateParameterTable();
    sp.fn_CreateParameterrRow(parameters, "@name", name, "NVarChar");
    // With DataType Date the text is parsed and sent as a date, as the tests show.
    sp.fn_CreateParameterrRow(parameters, "@picked", picked, "Date");
    Console.WriteLine("InsertBySPGetIdx: " + name + " got id " + sp.InsertBySPGetIdx(connStr, "add_fruit", parameters));
}

Console.WriteLine("GetDTBySP list_fruit:");
// A null parameter table calls list_fruit with no parameters.
foreach (DataRow row in sp.GetDTBySP(connStr, "list_fruit", null).Rows)
    Console.WriteLine("  " + row["id"] + " " + row["name"] + " " + row["picked"]);
