/*
 * Runs the adapter's scan and tools against real SQLite files built for each test, then checks the
 * results by reopening those files read-only. Each test builds its database with Exec or App,
 * finds its target through Run, and asserts on the returned message, on the output path and on
 * file contents. Backups and exports land under the data folder set in the constructor, and the
 * expected paths are built from it. Tests that change process-wide state, such as environment
 * variables and console streams, rely on the assembly switch that stops tests from running in
 * parallel.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Xunit;
[assembly: CollectionBehavior(DisableTestParallelization=true)]
namespace DatabaseForgeUltimate.Tests;
/// <summary>
/// Each test gets its own SQLite root and its own data folder (XDG_DATA_HOME), so backups and exports never
/// reach the user's folder or another test.
/// </summary>
public sealed class AdapterTests:IDisposable{
/// <summary>
/// xUnit creates a new instance for each test, so each test gets a fresh temporary folder and
/// adapter.
/// </summary>
readonly string temp=Directory.CreateTempSubdirectory("dbforge").FullName;readonly ProductAdapter adapter=new();
string Root=>Path.Combine(temp,"db");string DataDir=>Path.Combine(temp,"data");
/// <summary>
/// On Unix, .NET resolves LocalApplicationData from XDG_DATA_HOME, so SettingsStore.DataDirectory
/// becomes DataDir/DatabaseForgeUltimate; the Backups and Exports assertions build their expected
/// paths on that.
/// </summary>
public AdapterTests(){Directory.CreateDirectory(Root);Environment.SetEnvironmentVariable("XDG_DATA_HOME",DataDir);}
/// <summary>
/// Clears pooled connections first so that no open handle keeps a database file in use while the
/// folder is deleted recursively.
/// </summary>
public void Dispose(){SqliteConnection.ClearAllPools();Directory.Delete(temp,true);}
/// <summary>
/// Pooling=False releases the file when the connection is disposed; the whole text runs as one
/// command, so a script of several semicolon-separated statements is accepted.
/// </summary>
internal static void Exec(string file,string sql){using var c=new SqliteConnection($"Data Source={file};Pooling=False");c.Open();using var cmd=c.CreateCommand();cmd.CommandText=sql;cmd.ExecuteNonQuery();}
/// <summary>
/// Mode=ReadOnly keeps verification from changing the file; a count comes back as its decimal text,
/// for example "3", and a null result becomes an empty string.
/// </summary>
internal static string Scalar(string file,string sql){using var c=new SqliteConnection($"Data Source={file};Mode=ReadOnly;Pooling=False");c.Open();using var cmd=c.CreateCommand();cmd.CommandText=sql;return Convert.ToString(cmd.ExecuteScalar())??"";}
/// <summary>
/// Builds app.db with one table, one explicit index and three rows: ids 1, 2 and 3 hold 'a', a
/// value with embedded double quotes, and NULL, which the CSV and JSON tests use to check escaping.
/// </summary>
string App(){var f=Path.Combine(Root,"app.db");Exec(f,"CREATE TABLE t(id INTEGER PRIMARY KEY,name TEXT);CREATE INDEX t_name ON t(name);INSERT INTO t(name) VALUES('a'),('say \"hi\"'),(NULL);");return f;}
/// <summary>
/// Endpoints carries the SQL text to the tool; Single throws unless the scan reports exactly one
/// finding with the given name, so a test fails early when the file isn't found.
/// </summary>
async Task<ToolResult> Run(string tool,string sql="",string name="app.db"){var s=new ForgeSettings{Root=Root,Endpoints=sql};var scan=await adapter.ScanAsync(s);return await adapter.RunAsync(tool,scan.Findings.Single(f=>f.Name==name),s);}

/// <summary>
/// fake.db has a .db name but text content, so only app.db should be reported as a SQLite finding.
/// </summary>
[Fact]public async Task ScanFindsSqliteFilesSkipsOthersAndReportsMissingRoot(){App();File.WriteAllText(Path.Combine(Root,"fake.db"),"not a database at all");
var s=await adapter.ScanAsync(new ForgeSettings{Root=Root});var f=Assert.Single(s.Findings,x=>x.Category=="SQLite");Assert.Equal(("app.db","OK","Normal"),(f.Name,f.Status,f.Severity));Assert.Contains("1 tables • 1 indexes",f.Detail);Assert.EndsWith("quick_check: ok",f.Detail);Assert.Null(s.Error);
// A root that doesn't exist shows up as a 'SQLite root' finding with status Missing.
var missing=await adapter.ScanAsync(new ForgeSettings{Root=Path.Combine(temp,"none")});Assert.Equal("Missing",missing.Findings.Single(x=>x.Category=="SQLite root").Status);}
/// <summary>
/// create-sqlite needs no target finding; it writes databaseforge-new.db in the root with the
/// application_id and user_version checked here, and a second call fails because the file already
/// exists.
/// </summary>
[Fact]public async Task CreateSqliteMakesTheDatabaseInTheRoot(){var s=new ForgeSettings{Root=Root};var r=await adapter.RunAsync("create-sqlite",null!,s);Assert.True(r.Success,r.Message);Assert.Equal(Path.Combine(Root,"databaseforge-new.db"),r.Output);Assert.Equal("1247171142",Scalar(r.Output,"PRAGMA application_id"));Assert.Equal("1",Scalar(r.Output,"PRAGMA user_version"));Assert.False((await adapter.RunAsync("create-sqlite",null!,s)).Success);
// A root written in %VAR% form is expanded, so the new database lands in the folder named by
// DBFORGE_ROOT.
var other=Directory.CreateDirectory(Path.Combine(temp,"other")).FullName;Environment.SetEnvironmentVariable("DBFORGE_ROOT",other);Assert.Equal(Path.Combine(other,"databaseforge-new.db"),(await adapter.RunAsync("create-sqlite",null!,new ForgeSettings{Root="%DBFORGE_ROOT%"})).Output);}
/// <summary>
/// Runs once per tool; both checks must report the single word ok as their output.
/// </summary>
[Theory][InlineData("quick-check","Quick check passed.")][InlineData("integrity-check","Integrity check passed.")]
public async Task ChecksPassOnAHealthyDatabase(string tool,string message){App();var r=await Run(tool);Assert.True(r.Success);Assert.Equal((message,"ok"),(r.Message,r.Output));}
/// <summary>
/// Turns foreign key enforcement off so that the child row pointing at the missing parent 42 can be
/// inserted.
/// </summary>
[Fact]public async Task ForeignKeyCheckReportsAViolation(){Exec(Path.Combine(Root,"app.db"),"PRAGMA foreign_keys=OFF;CREATE TABLE p(id INTEGER PRIMARY KEY);CREATE TABLE c(id INTEGER PRIMARY KEY,p INTEGER REFERENCES p(id));INSERT INTO c VALUES(1,42);");
// Output is one line per violation, with table, rowid, parent table and foreign key index joined
// by ' | ': child c, rowid 1, parent p, key 0.
var r=await Run("foreign-key-check");Assert.False(r.Success);Assert.Equal("SQLite reported 1 foreign-key violations.",r.Message);Assert.Equal("c | 1 | p | 0",r.Output);}
/// <summary>
/// Adds a view, a trigger and user_version 7 so that each counter has a known value; page size 4096
/// and journal mode delete are SQLite defaults for a new file.
/// </summary>
[Fact]public async Task DatabaseStatsReadLiveMetadata(){var f=App();Exec(f,"CREATE VIEW v AS SELECT * FROM t;CREATE TRIGGER g AFTER INSERT ON t BEGIN SELECT 1; END;PRAGMA user_version=7;");
var r=await Run("database-stats");Assert.True(r.Success);foreach(var line in new[]{"Tables: 1","Indexes: 1","Views: 1","Triggers: 1","Page size: 4096","Journal mode: delete","User version: 7"})Assert.Contains(line,r.Output);}
/// <summary>
/// The backup path lies under DataDir/DatabaseForgeUltimate/Backups and starts with the source's
/// base name; reading 3 rows from it shows the copy is complete.
/// </summary>
[Fact]public async Task BackupCopiesTheDatabaseIntoBackups(){App();var r=await Run("backup");Assert.True(r.Success);Assert.StartsWith(Path.Combine(DataDir,"DatabaseForgeUltimate","Backups","app-"),r.Output);Assert.Equal("3",Scalar(r.Output,"SELECT count(*) FROM t"));}
/// <summary>
/// The clone in Exports and the source both keep all 3 rows, so the vacuum writes a new file and
/// leaves the source's rows in place.
/// </summary>
[Fact]public async Task VacuumIntoWritesACompactCloneToExports(){var f=App();var r=await Run("vacuum-into");Assert.True(r.Success);Assert.StartsWith(Path.Combine(DataDir,"DatabaseForgeUltimate","Exports","app-compact-"),r.Output);Assert.Equal("3",Scalar(r.Output,"SELECT count(*) FROM t"));Assert.Equal("3",Scalar(f,"SELECT count(*) FROM t"));}
/// <summary>
/// Two statements, with the index before the table, so the export isn't in creation order; each
/// line ends with a semicolon.
/// </summary>
[Fact]public async Task SchemaExportWritesOrderedDdl(){App();var r=await Run("schema-export");Assert.Equal((true,"Exported 2 schema statements."),(r.Success,r.Message));Assert.Equal(new[]{"CREATE INDEX t_name ON t(name);","CREATE TABLE t(id INTEGER PRIMARY KEY,name TEXT);"},File.ReadAllLines(r.Output));}
[Fact]public async Task JsonExportWritesColumnsAndRows(){App();var r=await Run("json-export","SELECT id,name FROM t ORDER BY id");Assert.Equal("Exported 3 rows as JSON.",r.Message);
// Row index 2 is id 3, whose NULL name must come out as a JSON null, and row 1 must keep its
// embedded quotes.
using var d=JsonDocument.Parse(File.ReadAllText(r.Output));Assert.Equal(new[]{"id","name"},d.RootElement.GetProperty("columns").EnumerateArray().Select(x=>x.GetString()));Assert.Equal(JsonValueKind.Null,d.RootElement.GetProperty("rows")[2][1].ValueKind);Assert.Equal("say \"hi\"",d.RootElement.GetProperty("rows")[1][1].GetString());}
/// <summary>
/// A leading line comment doesn't stop a SELECT from passing the read-only check, and the rows come
/// back inline as JSON in Output rather than as a file path.
/// </summary>
[Fact]public async Task QueryReadReturnsRowsInline(){App();var r=await Run("query-read","-- names\nSELECT name FROM t WHERE id=1");Assert.Equal((true,"Read 1 rows."),(r.Success,r.Message));using var d=JsonDocument.Parse(r.Output);Assert.Equal("a",d.RootElement.GetProperty("rows")[0][0].GetString());}
/// <summary>
/// The file must start with a UTF-8 byte order mark.
/// </summary>
[Fact]public async Task ExportCsvQuotesEveryField(){App();var r=await Run("export-csv","SELECT id,name FROM t ORDER BY id");Assert.True(r.Success);Assert.Equal(new byte[]{0xEF,0xBB,0xBF},File.ReadAllBytes(r.Output)[..3]);
// Every field, headers included, is quoted, inner quotes are doubled, and the NULL name becomes an
// empty quoted field.
Assert.Equal(new[]{"\"id\",\"name\"","\"1\",\"a\"","\"2\",\"say \"\"hi\"\"\"","\"3\",\"\""},File.ReadAllLines(r.Output));}
/// <summary>
/// Deleting ids 2 and 3 reports 2 affected; Output is the backup taken before the commit, which
/// still holds all 3 rows.
/// </summary>
[Fact]public async Task ExecuteWriteBacksUpThenCommits(){var f=App();var r=await Run("execute-write","DELETE FROM t WHERE id>1");Assert.Equal((true,"Confirmed SQL committed. Affected result: 2."),(r.Success,r.Message));Assert.Equal("1",Scalar(f,"SELECT count(*) FROM t"));Assert.Equal("3",Scalar(r.Output,"SELECT count(*) FROM t"));}
/// <summary>
/// WAL mode gives the checkpoint a write-ahead log to truncate; each tool must leave a backup file
/// whose path is in Output.
/// </summary>
[Fact]public async Task MaintenanceCommandsRunAfterABackup(){var f=App();Exec(f,"PRAGMA journal_mode=WAL");foreach(var (tool,command) in new[]{("vacuum","VACUUM"),("analyze","ANALYZE"),("optimize","PRAGMA optimize"),("wal-checkpoint","PRAGMA wal_checkpoint(TRUNCATE)")}){var r=await Run(tool);Assert.Equal((true,command+" completed after backup."),(r.Success,r.Message));Assert.True(File.Exists(r.Output));}
// ANALYZE leaves sqlite_stat1, and four separate backup files show that backups made in quick
// succession get distinct names.
Assert.Equal("3",Scalar(f,"SELECT count(*) FROM t"));Assert.Equal("1",Scalar(f,"SELECT count(*) FROM sqlite_schema WHERE name='sqlite_stat1'"));Assert.Equal(4,Directory.GetFiles(Path.Combine(DataDir,"DatabaseForgeUltimate","Backups"),"app-*.db").Length);}
/// <summary>
/// The backup holds 3 rows, and deleting them afterwards lets a restore be told apart from the live
/// state.
/// </summary>
[Fact]public async Task RestoreLatestBringsBackTheBackupAndPreservesTheLiveFile(){var f=App();Assert.True((await Run("backup")).Success);Exec(f,"DELETE FROM t");
// Two newer decoy backups follow: one of an app.db in another root, whose backup name matches, and
// one of app-old.db, whose backup name also starts with 'app-'. Both hold 0 rows, so restoring
// either would fail the count below.
var other=new ForgeSettings{Root=Directory.CreateDirectory(Path.Combine(temp,"other")).FullName};File.Copy(f,Path.Combine(other.Root,"app.db"));File.Copy(f,Path.Combine(Root,"app-old.db"));
Assert.True((await adapter.RunAsync("backup",(await adapter.ScanAsync(other)).Findings[0],other)).Success);Assert.True((await Run("backup","","app-old.db")).Success);
// The restored file must have 3 rows, and the live file from before the restore is kept beside it
// as app.db.before-restore-* with its 0 rows.
var r=await Run("restore-latest");Assert.True(r.Success,r.Message);Assert.Equal("3",Scalar(f,"SELECT count(*) FROM t"));var preserved=Assert.Single(Directory.GetFiles(Root,"app.db.before-restore-*"));Assert.Equal("0",Scalar(preserved,"SELECT count(*) FROM t"));}
/// <summary>
/// With no backup of app.db the restore reports failure.
/// </summary>
[Fact]public async Task RestoreWithoutABackupFails(){App();var r=await Run("restore-latest");Assert.Equal((false,"No matching DatabaseForge backup exists."),(r.Success,r.Message));}
[Fact]public async Task ReadOnlyAllowListRefusesWrites(){var f=App();foreach(var sql in new[]{"DELETE FROM t","/* select */ DROP TABLE t","PRAGMA user_version=5"})foreach(var tool in new[]{"query-read","export-csv","json-export"}){var r=await Run(tool,sql);Assert.False(r.Success);Assert.StartsWith("Read-only query accepts",r.Message);}
Assert.Equal("3",Scalar(f,"SELECT count(*) FROM t"));Assert.Equal("0",Scalar(f,"PRAGMA user_version"));Assert.True((await Run("query-read","PRAGMA table_info(t)")).Success);}
/// <summary>
/// The first INSERT succeeds before the second fails on a missing table; the count staying at 3
/// shows that both statements were rolled back together.
/// </summary>
[Fact]public async Task FailingWriteRollsBack(){var f=App();var r=await Run("execute-write","INSERT INTO t(name) VALUES('z');INSERT INTO missing VALUES(1)");Assert.False(r.Success);Assert.Contains("no such table: missing",r.Message);Assert.Equal("3",Scalar(f,"SELECT count(*) FROM t"));}
/// <summary>
/// Calling each listed tool with no target and empty settings must fail with a message of its own,
/// which shows each Id is dispatched; an unlisted id returns Unknown tool.
/// </summary>
[Fact]public async Task EveryListedToolIsHandled(){foreach(var tool in adapter.Tools){var r=await adapter.RunAsync(tool.Id,null!,new ForgeSettings());Assert.NotEqual("Unknown tool.",r.Message);Assert.False(r.Success);}Assert.Equal("Unknown tool.",(await adapter.RunAsync("nope",null!,new ForgeSettings())).Message);}
/// <summary>
/// Saves the root through SettingsStore, which writes into this test's data folder, because the run
/// command is given no root argument.
/// </summary>
[Fact]public void StartRunsAConfirmedToolOnlyOnYes(){SettingsStore.Save(new ForgeSettings{Root=Root});var created=Path.Combine(Root,"databaseforge-new.db");
// Answering no returns exit code 1 and creates nothing; answering yes returns 0 and creates the
// database.
Assert.Equal(1,Start("no\n","run","create-sqlite"));Assert.False(File.Exists(created));Assert.Equal(0,Start("yes\n","run","create-sqlite"));Assert.True(File.Exists(created));}
/// <summary>
/// Calls the program's entry point through reflection with scripted console input, discards its
/// output, and restores both streams even if the call throws.
/// </summary>
static int Start(string input,params string[] args){var (i,o)=(Console.In,Console.Out);Console.SetIn(new StringReader(input));Console.SetOut(new StringWriter());try{return (int)typeof(ProductAdapter).Assembly.EntryPoint!.Invoke(null,new object[]{args})!;}finally{Console.SetIn(i);Console.SetOut(o);}}
}
