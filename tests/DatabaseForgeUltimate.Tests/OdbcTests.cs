/*
 * Runs the three ODBC tools against a SQLite file created for each test, passing the connection
 * string and the statement through DATABASEFORGE_ODBC and DATABASEFORGE_SQL instead of settings or
 * a finding. The constructor builds the database and sets the connection, Run sets the statement
 * for one call, and the assertions inspect the tool's JSON output or reopen the file through
 * AdapterTests.Scalar.
 */
using Microsoft.Data.Sqlite;
using Xunit;
namespace DatabaseForgeUltimate.Tests;
/// <summary>
/// Reaches a SQLite file through the SQLite3 ODBC driver and the powershell.exe stand-in on PATH. The
/// session variables are set per test and restored afterwards; the assembly runs no tests in parallel.
/// </summary>
public sealed class OdbcTests:IDisposable{
/// <summary>
/// Keeps the values both variables had before the test so that Dispose can put them back.
/// </summary>
readonly string temp=Directory.CreateTempSubdirectory("dbforge-odbc").FullName;readonly ProductAdapter adapter=new();readonly string? odbc=Environment.GetEnvironmentVariable("DATABASEFORGE_ODBC"),sql=Environment.GetEnvironmentVariable("DATABASEFORGE_SQL");
/// <summary>
/// Inside this class, File names this path, not System.IO.File.
/// </summary>
string File=>Path.Combine(temp,"remote.db");
public OdbcTests(){AdapterTests.Exec(File,"CREATE TABLE t(id INTEGER PRIMARY KEY,name TEXT);INSERT INTO t(name) VALUES('alpha'),('beta');");Environment.SetEnvironmentVariable("DATABASEFORGE_ODBC",$"Driver=SQLite3;Database={File}");}
public void Dispose(){Environment.SetEnvironmentVariable("DATABASEFORGE_ODBC",odbc);Environment.SetEnvironmentVariable("DATABASEFORGE_SQL",sql);SqliteConnection.ClearAllPools();Directory.Delete(temp,true);}
/// <summary>
/// A null statement removes the variable; the target and settings are unused by these tools.
/// </summary>
Task<ToolResult> Run(string tool,string? statement){Environment.SetEnvironmentVariable("DATABASEFORGE_SQL",statement);return adapter.RunAsync(tool,null!,new ForgeSettings());}

/// <summary>
/// The output must carry a version of the form 3.x.y and must not echo the database path from the
/// connection string.
/// </summary>
[Fact]public async Task OdbcTestReportsTheServerVersion(){var r=await Run("odbc-test",null);Assert.True(r.Success,r.Message);Assert.Matches("\"serverVersion\":\"3\\.\\d+\\.\\d+\"",r.Output);Assert.DoesNotContain(File,r.Output);}
/// <summary>
/// Each row appears with an ItemArray of its values in column order.
/// </summary>
[Fact]public async Task OdbcQueryReturnsTheSelectedValues(){var r=await Run("odbc-query","SELECT id,name FROM t ORDER BY id");Assert.True(r.Success,r.Message);Assert.Contains("\"rows\":2",r.Output);Assert.Contains("\"ItemArray\":[1,\"alpha\"]",r.Output);Assert.Contains("\"ItemArray\":[2,\"beta\"]",r.Output);}
[Fact]public async Task OdbcExecuteChangesTheDatabase(){var r=await Run("odbc-execute","UPDATE t SET name='gamma' WHERE id=1");Assert.True(r.Success,r.Message);Assert.Contains("\"affected\":1",r.Output);Assert.Equal("gamma",AdapterTests.Scalar(File,"SELECT name FROM t WHERE id=1"));}
/// <summary>
/// With the connection variable removed, every ODBC tool fails with the same message, even for a
/// valid statement.
/// </summary>
[Fact]public async Task OdbcToolsNeedTheSessionConnection(){Environment.SetEnvironmentVariable("DATABASEFORGE_ODBC",null);foreach(var tool in new[]{"odbc-test","odbc-query","odbc-execute"}){var r=await Run(tool,"SELECT 1");Assert.Equal((false,"Set DATABASEFORGE_ODBC in the process environment for this session."),(r.Success,r.Message));}}
/// <summary>
/// The result of a write behind a WITH clause isn't asserted, but the table must keep both rows.
/// </summary>
[Fact]public async Task OdbcQueryRefusesAWrite(){var r=await Run("odbc-query","DELETE FROM t");Assert.Equal((false,"ODBC read query accepts SELECT, WITH, or EXPLAIN only."),(r.Success,r.Message));await Run("odbc-query","WITH x AS (SELECT 1) DELETE FROM t");Assert.Equal("2",AdapterTests.Scalar(File,"SELECT count(*) FROM t"));}
/// <summary>
/// The driver's error text is passed on in Message.
/// </summary>
[Fact]public async Task OdbcFailureCarriesTheErrorText(){var r=await Run("odbc-execute","INSERT INTO missing VALUES(1)");Assert.False(r.Success);Assert.Contains("no such table: missing",r.Message);}
}
