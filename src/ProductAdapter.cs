/*
 * Discovers SQLite files under a configured root, runs read-only checks, statistics, exports and
 * queries against them, and performs writes and maintenance only after taking a consistent backup.
 * ScanAsync builds findings whose Path holds a database path wrapped by Encode. RunAsync unwraps
 * that path with Decode and sends the tool id to one static handler, and each handler rechecks the
 * file with Valid. Backup and restore share a naming rule: the Safe file stem, a dash, a tag of
 * the full path, a dash and a timestamp, in the Backups folder. ODBC work runs in a child
 * PowerShell process that reads the connection string and SQL from inherited environment variables.
 */
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
namespace DatabaseForgeUltimate;
/// <summary>
/// Display strings that describe the adapter; they do not affect tool behaviour.
/// </summary>
public sealed class ProductAdapter:IProductAdapter{public string Product=>"DatabaseForge Ultimate";public string Brand=>"DATABASEFORGE";public string Tagline=>"SQLite integrity, schema, backup-first optimization and query control plus remote database runtime evidence";public string InventoryTitle=>"DATABASE COMMAND CENTER";
/// <summary>
/// A new array is built on every access. Entries passing true as the fourth argument are the ones
/// that change files or remote data: create, execute-write, the maintenance commands, restore and
/// odbc-execute. Each id here must match a case in the RunAsync switch, or running it returns
/// "Unknown tool.".
/// </summary>
public IReadOnlyList<ToolSpec> Tools=>new[]{new ToolSpec("create-sqlite","Create SQLite database","Creates databaseforge-new.db in the configured SQLite root folder.",true),new ToolSpec("quick-check","Run SQLite quick check","Runs SQLite PRAGMA quick_check against the selected database in read-only mode."),new ToolSpec("integrity-check","Run full integrity check","Runs SQLite PRAGMA integrity_check against the selected database in read-only mode."),new ToolSpec("foreign-key-check","Check foreign keys","Runs SQLite PRAGMA foreign_key_check and reports every violating row without changing the database."),new ToolSpec("database-stats","Build database statistics report","Reports tables, indexes, triggers, views, page allocation, journal mode and schema version from live SQLite metadata."),new ToolSpec("backup","Create consistent backup","Uses SQLite's online backup API to create a consistent dated copy."),new ToolSpec("vacuum-into","Create compact clone","Uses SQLite VACUUM INTO to create a compact independent copy without replacing the live database."),new ToolSpec("schema-export","Export schema","Exports ordered sqlite_schema DDL to a local SQL file."),new ToolSpec("json-export","Export query as JSON","Runs the allow-listed read query and writes columns and up to 10,000 rows to a JSON evidence file."),new ToolSpec("query-read","Run read-only SQL","Runs the SQL workspace or DATABASEFORGE_SQL only when it is SELECT, WITH, EXPLAIN, or an allow-listed read PRAGMA."),new ToolSpec("export-csv","Export query to CSV","Runs the same read-only query and writes escaped CSV output."),new ToolSpec("execute-write","Execute confirmed SQLite write","Creates a consistent backup, then executes the SQL workspace inside a transaction.",true),new ToolSpec("vacuum","Back up and VACUUM","Creates a consistent backup before running SQLite VACUUM.",true),new ToolSpec("analyze","Back up and ANALYZE","Creates a consistent backup before refreshing SQLite planner statistics.",true),new ToolSpec("optimize","Back up and optimize","Creates a consistent backup before running SQLite PRAGMA optimize.",true),new ToolSpec("wal-checkpoint","Back up and checkpoint WAL","Creates a consistent backup before requesting a TRUNCATE checkpoint for a WAL-mode database.",true),new ToolSpec("restore-latest","Restore latest backup","Replaces the selected SQLite file with its newest DatabaseForge backup after preserving the current file.",true),new ToolSpec("odbc-test","Test session ODBC connection","Tests DATABASEFORGE_ODBC without displaying or storing its connection string."),new ToolSpec("odbc-query","Run session ODBC read query","Runs DATABASEFORGE_SQL through DATABASEFORGE_ODBC only when the query is read-only."),new ToolSpec("odbc-execute","Execute confirmed ODBC statement","Executes DATABASEFORGE_SQL through the session-only ODBC connection. Provider transaction behavior applies.",true)};
/// <summary>
/// When Root is empty or whitespace, the user's Documents folder is scanned. Otherwise environment
/// variables in Root are expanded, so %USERPROFILE%\data resolves before the existence check.
/// </summary>
public async Task<ScanSnapshot> ScanAsync(ForgeSettings settings,CancellationToken ct=default){var s=new ScanSnapshot();try{var root=string.IsNullOrWhiteSpace(settings.Root)?Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments):Environment.ExpandEnvironmentVariables(settings.Root);
// At most 300 candidate files are examined, and files without the SQLite header are skipped
// without a finding. Each database opens read-only, and quick_check(1) returns at most one row,
// which keeps the scan cheap. A file that fails to open or query still gets a Review finding
// carrying the exception message, so one bad file does not stop the loop.
if(Directory.Exists(root))foreach(var f in EnumerateDatabases(root).Take(300)){ct.ThrowIfCancellationRequested();if(!IsSqlite(f))continue;try{using var c=Open(f,true);var tables=ScalarLong(c,"SELECT count(*) FROM sqlite_schema WHERE type='table' AND name NOT LIKE 'sqlite_%'");var idx=ScalarLong(c,"SELECT count(*) FROM sqlite_schema WHERE type='index' AND name NOT LIKE 'sqlite_%'");var quick=ScalarText(c,"PRAGMA quick_check(1)");var pages=ScalarLong(c,"PRAGMA page_count");var size=ScalarLong(c,"PRAGMA page_size");var free=ScalarLong(c,"PRAGMA freelist_count");s.Findings.Add(new Finding("SQLite",Path.GetFileName(f),quick.Equals("ok",StringComparison.OrdinalIgnoreCase)?"OK":"Integrity review",Size(new FileInfo(f).Length),$"{tables} tables • {idx} indexes • {pages} pages • {free} free • page size {size} • quick_check: {quick}",Encode(f),quick=="ok"?"Normal":"Critical"));}catch(Exception e){s.Findings.Add(new Finding("SQLite",Path.GetFileName(f),"Open failed",Size(new FileInfo(f).Length),e.Message,Encode(f),"Review"));}}
else s.Findings.Add(new Finding("SQLite root","Configured folder","Missing",root,"Choose an existing folder in Settings.",root,"Warning"));
// Client discovery only checks whether name.exe exists in a PATH folder; nothing is executed or
// connected. A missing client still produces an "Not found" finding, so the list always has six
// rows.
foreach(var x in new[]{("sqlite3","SQLite CLI"),("sqlcmd","SQL Server sqlcmd"),("psql","PostgreSQL psql"),("mysql","MySQL client"),("mariadb","MariaDB client"),("mongosh","MongoDB shell")}){var path=FindCommand(x.Item1);s.Findings.Add(new Finding("Database runtimes",x.Item2,path==null?"Not found":"Available",path??"Not on PATH","External database client discovery only; DatabaseForge does not invent server connectivity.",path??x.Item1,"Info"));}
// Only whether DATABASEFORGE_ODBC is non-blank is tested; its value is never placed in a finding.
ScanOdbc(s);var odbc=!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("DATABASEFORGE_ODBC"));s.Findings.Add(new Finding("Remote session","ODBC connection",odbc?"Configured":"Not configured",odbc?"Session environment":"Set DATABASEFORGE_ODBC","The connection string is never displayed or persisted by DatabaseForge.","DATABASEFORGE_ODBC",odbc?"Info":"Normal"));
// The count covers every *.db file in the Backups folder, whatever database it was taken from.
s.Findings.Add(new Finding("Recovery","SQLite backups",Directory.Exists(Backups)?"Available":"None",Directory.Exists(Backups)?Directory.EnumerateFiles(Backups,"*.db").Count().ToString():"0","Consistent backups created before confirmed SQLite writes and maintenance.",Backups,"Info"));
}catch(Exception e){s.Error=e.Message;}return await Task.FromResult(s);}
/// <summary>
/// The target's Path is decoded once. A finding without the SQLITE:: prefix yields an empty file,
/// which each SQLite handler rejects through Valid. Any exception from a handler becomes a failed
/// ToolResult carrying the message, so callers never see a throw.
/// </summary>
public async Task<ToolResult> RunAsync(string toolId,Finding target,ForgeSettings settings,CancellationToken ct=default){try{var file=Decode(target?.Path);var sql=Sql(settings);return toolId switch{"create-sqlite"=>Create(settings.Root),"quick-check"=>Check(file,false),"integrity-check"=>Check(file,true),"foreign-key-check"=>ForeignKeys(file),"database-stats"=>Stats(file),"backup"=>Backup(file),"vacuum-into"=>VacuumInto(file),"schema-export"=>Schema(file),"json-export"=>Query(file,sql,"json"),"query-read"=>Query(file,sql,null),"export-csv"=>Query(file,sql,"csv"),"execute-write"=>Write(file,sql),"vacuum"=>Maintenance(file,"VACUUM"),"analyze"=>Maintenance(file,"ANALYZE"),"optimize"=>Maintenance(file,"PRAGMA optimize"),"wal-checkpoint"=>Maintenance(file,"PRAGMA wal_checkpoint(TRUNCATE)"),"restore-latest"=>Restore(file),"odbc-test"=>await Odbc("test",ct),"odbc-query"=>await Odbc("query",ct),"odbc-execute"=>await Odbc("execute",ct),_=>new ToolResult(false,"Unknown tool.",string.Empty)};}catch(Exception e){return new ToolResult(false,e.Message,string.Empty);}}
static ToolResult Create(string root){if(string.IsNullOrWhiteSpace(root)||!Directory.Exists(root=Environment.ExpandEnvironmentVariables(root)))return new ToolResult(false,"Configure an existing SQLite root folder first.",string.Empty);var path=Path.Combine(Path.GetFullPath(root),"databaseforge-new.db");if(File.Exists(path))return new ToolResult(false,"databaseforge-new.db already exists.",string.Empty);using var c=Open(path,false);using var cmd=c.CreateCommand();cmd.CommandText="PRAGMA application_id=0x4A565246; PRAGMA user_version=1;";cmd.ExecuteNonQuery();return new ToolResult(true,"SQLite database created.",path);}
/// <summary>
/// At most 1000 result rows are collected. The check passes only when SQLite returns exactly one
/// row reading ok; any other output is returned as the failure detail, one row per line.
/// </summary>
static ToolResult Check(string file,bool full){if(!Valid(file))return new ToolResult(false,"Select a SQLite database finding first.",string.Empty);using var c=Open(file,true);using var cmd=c.CreateCommand();cmd.CommandText=full?"PRAGMA integrity_check":"PRAGMA quick_check";using var r=cmd.ExecuteReader();var lines=new List<string>();while(r.Read()&&lines.Count<1000)lines.Add(r.GetString(0));var ok=lines.Count==1&&lines[0].Equals("ok",StringComparison.OrdinalIgnoreCase);return new ToolResult(ok,ok?full?"Integrity check passed.":"Quick check passed.":"SQLite reported integrity findings.",string.Join(Environment.NewLine,lines));}
/// <summary>
/// Each violation row is flattened as its columns joined by " | ", with NULL written for a missing
/// rowid. At most 10000 rows are kept, so the reported count is capped at 10000. An empty result
/// means no violations.
/// </summary>
static ToolResult ForeignKeys(string file){if(!Valid(file))return new ToolResult(false,"Select a SQLite database finding first.",string.Empty);using var c=Open(file,true);using var cmd=c.CreateCommand();cmd.CommandText="PRAGMA foreign_key_check";using var r=cmd.ExecuteReader();var lines=new List<string>();while(r.Read()&&lines.Count<10000)lines.Add(string.Join(" | ",Enumerable.Range(0,r.FieldCount).Select(i=>r.IsDBNull(i)?"NULL":r.GetValue(i).ToString())));return lines.Count==0?new ToolResult(true,"Foreign-key check passed; no violations were reported.",string.Empty):new ToolResult(false,$"SQLite reported {lines.Count} foreign-key violations.",string.Join(Environment.NewLine,lines));}
/// <summary>
/// Allocated bytes is page count times page size; for example 250 pages of 4096 bytes gives
/// 1024000. This figure includes the free pages counted separately.
/// </summary>
static ToolResult Stats(string file){if(!Valid(file))return new ToolResult(false,"Select a SQLite database finding first.",string.Empty);using var c=Open(file,true);var tables=ScalarLong(c,"SELECT count(*) FROM sqlite_schema WHERE type='table' AND name NOT LIKE 'sqlite_%'");var indexes=ScalarLong(c,"SELECT count(*) FROM sqlite_schema WHERE type='index' AND name NOT LIKE 'sqlite_%'");var views=ScalarLong(c,"SELECT count(*) FROM sqlite_schema WHERE type='view'");var triggers=ScalarLong(c,"SELECT count(*) FROM sqlite_schema WHERE type='trigger'");var pages=ScalarLong(c,"PRAGMA page_count");var freePages=ScalarLong(c,"PRAGMA freelist_count");var pageSize=ScalarLong(c,"PRAGMA page_size");var journal=ScalarText(c,"PRAGMA journal_mode");var version=ScalarText(c,"PRAGMA user_version");return new ToolResult(true,"SQLite statistics collected.",$"File: {file}\r\nTables: {tables}\r\nIndexes: {indexes}\r\nViews: {views}\r\nTriggers: {triggers}\r\nPages: {pages}\r\nFree pages: {freePages}\r\nPage size: {pageSize}\r\nAllocated bytes: {pages*pageSize}\r\nJournal mode: {journal}\r\nUser version: {version}");}
/// <summary>
/// The source is opened read-only, since VACUUM INTO writes only the new file. The output path is
/// bound as a parameter instead of being spliced into the SQL. The timestamp is second-granular, so
/// two clones within one second share a name.
/// </summary>
static ToolResult VacuumInto(string file){if(!Valid(file))return new ToolResult(false,"Select a SQLite database finding first.",string.Empty);Directory.CreateDirectory(Exports);var output=Path.Combine(Exports,Safe(Path.GetFileNameWithoutExtension(file))+"-compact-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".db");using var c=Open(file,true);using var cmd=c.CreateCommand();cmd.CommandText="VACUUM INTO $output";cmd.Parameters.AddWithValue("$output",output);cmd.ExecuteNonQuery();return new ToolResult(true,"Compact SQLite clone created without replacing the live database.",output);}
/// <summary>
/// The millisecond timestamp keeps repeated backups of one database distinct, and the
/// BackupPrefix-timestamp name is what Restore searches for. BackupDatabase copies a consistent
/// snapshot from the read-only source into a destination created in ReadWriteCreate mode.
/// </summary>
static ToolResult Backup(string file){if(!Valid(file))return new ToolResult(false,"Select a SQLite database finding first.",string.Empty);Directory.CreateDirectory(Backups);var name=BackupPrefix(file)+DateTime.Now.ToString("yyyyMMdd-HHmmss-fff")+".db";var path=Path.Combine(Backups,name);using var source=Open(file,true);using var destination=Open(path,false);source.BackupDatabase(destination);return new ToolResult(true,"Consistent SQLite backup created.",path);}
/// <summary>
/// Entries with NULL sql, such as automatic indexes, are excluded. Trailing semicolons are trimmed
/// and one is re-added, so each statement ends with exactly one. Ordering by type then name makes
/// the export stable between runs.
/// </summary>
static ToolResult Schema(string file){if(!Valid(file))return new ToolResult(false,"Select a SQLite database finding first.",string.Empty);using var c=Open(file,true);using var cmd=c.CreateCommand();cmd.CommandText="SELECT sql FROM sqlite_schema WHERE sql IS NOT NULL ORDER BY type,name";using var r=cmd.ExecuteReader();var lines=new List<string>();while(r.Read())lines.Add(r.GetString(0).TrimEnd(';')+";");Directory.CreateDirectory(Exports);var path=Path.Combine(Exports,Safe(Path.GetFileNameWithoutExtension(file))+"-schema-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".sql");File.WriteAllLines(path,lines);return new ToolResult(true,$"Exported {lines.Count} schema statements.",path);}
/// <summary>
/// The query text must pass ReadOnly, and the connection is also opened read-only. Reading stops at
/// 10000 rows, and every value goes through Normalize before it is stored.
/// </summary>
static ToolResult Query(string file,string sql,string? format){if(!Valid(file))return new ToolResult(false,"Select a SQLite database finding first.",string.Empty);if(!ReadOnly(sql))return new ToolResult(false,"Read-only query accepts SELECT, WITH, EXPLAIN, or an allow-listed read PRAGMA only.",string.Empty);using var c=Open(file,true);using var cmd=c.CreateCommand();cmd.CommandText=sql;using var r=cmd.ExecuteReader();var headers=Enumerable.Range(0,r.FieldCount).Select(r.GetName).ToArray();var rows=new List<object?[]>();while(r.Read()&&rows.Count<10000){var values=new object[r.FieldCount];r.GetValues(values);rows.Add(values.Select(Normalize).ToArray());}
// The CSV is written as UTF-8 with a byte-order mark. Every header and cell is quoted by Csv, and
// null values become empty quoted fields.
if(format=="csv"){Directory.CreateDirectory(Exports);var path=Path.Combine(Exports,Safe(Path.GetFileNameWithoutExtension(file))+"-query-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".csv");using var writer=new StreamWriter(path,false,new System.Text.UTF8Encoding(true));writer.WriteLine(string.Join(',',headers.Select(Csv)));foreach(var row in rows)writer.WriteLine(string.Join(',',row.Select(x=>Csv(x?.ToString()??""))));return new ToolResult(true,$"Exported {rows.Count} rows.",path);}
// The JSON file has a columns array of names and a rows array of value arrays in the same column
// order.
if(format=="json"){Directory.CreateDirectory(Exports);var path=Path.Combine(Exports,Safe(Path.GetFileNameWithoutExtension(file))+"-query-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".json");File.WriteAllText(path,System.Text.Json.JsonSerializer.Serialize(new{columns=headers,rows},new System.Text.Json.JsonSerializerOptions{WriteIndented=true}));return new ToolResult(true,$"Exported {rows.Count} rows as JSON.",path);}
// With no format, the same JSON shape is returned inline as the result output instead of being
// written to a file.
return new ToolResult(true,$"Read {rows.Count} rows.",System.Text.Json.JsonSerializer.Serialize(new{columns=headers,rows},new System.Text.Json.JsonSerializerOptions{WriteIndented=true}));
}
/// <summary>
/// A backup must succeed before the database is opened for writing, and the backup path is returned
/// so the change can be undone. The statement text runs in one transaction. If ExecuteNonQuery
/// throws, the transaction is disposed without Commit and rolls back.
/// </summary>
static ToolResult Write(string file,string sql){if(!Valid(file))return new ToolResult(false,"Select a SQLite database finding first.",string.Empty);if(string.IsNullOrWhiteSpace(sql))return new ToolResult(false,"SQL workspace is empty.",string.Empty);var backup=Backup(file);if(!backup.Success)return new ToolResult(false,"Write stopped because backup failed. "+backup.Message,string.Empty);using var c=Open(file,false);using var transaction=c.BeginTransaction();using var cmd=c.CreateCommand();cmd.Transaction=transaction;cmd.CommandText=sql;var affected=cmd.ExecuteNonQuery();transaction.Commit();return new ToolResult(true,$"Confirmed SQL committed. Affected result: {affected}.",backup.Output);}
/// <summary>
/// The command is run outside any explicit transaction, since VACUUM cannot run inside one. The
/// backup taken first is what Restore would later pick up.
/// </summary>
static ToolResult Maintenance(string file,string command){if(!Valid(file))return new ToolResult(false,"Select a SQLite database finding first.",string.Empty);var backup=Backup(file);if(!backup.Success)return new ToolResult(false,command+" stopped because backup failed.",string.Empty);using var c=Open(file,false);using var cmd=c.CreateCommand();cmd.CommandText=command;cmd.ExecuteNonQuery();return new ToolResult(true,command+" completed after backup.",backup.Output);}
/// <summary>
/// Candidates are backups whose names start with this file's BackupPrefix, and the one with the
/// newest last-write time wins. The live file is first copied to a timestamped .before-restore
/// name. That copy does not overwrite, so an existing name within the same second throws and
/// nothing is replaced. Only then is the backup copied over the live file.
/// </summary>
static ToolResult Restore(string file){if(!Valid(file))return new ToolResult(false,"Select a SQLite database finding first.",string.Empty);var dir=Backups;var prefix=BackupPrefix(file);var latest=Directory.Exists(dir)?Directory.EnumerateFiles(dir,prefix+"*.db").OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault():null;if(latest==null)return new ToolResult(false,"No matching DatabaseForge backup exists.",string.Empty);var preserved=file+".before-restore-"+DateTime.Now.ToString("yyyyMMdd-HHmmss");File.Copy(file,preserved,false);File.Copy(latest,file,true);return new ToolResult(true,"Latest backup restored; prior live file preserved beside it.",$"Restored: {latest}{Environment.NewLine}Preserved: {preserved}");}
/// <summary>
/// The connection string must be present before anything else is checked. Query mode applies the
/// same ReadOnly rule as SQLite queries. Query and execute modes also require non-blank SQL, while
/// test mode needs none.
/// </summary>
static async Task<ToolResult> Odbc(string mode,CancellationToken ct){if(string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("DATABASEFORGE_ODBC")))return new ToolResult(false,"Set DATABASEFORGE_ODBC in the process environment for this session.",string.Empty);var sql=Environment.GetEnvironmentVariable("DATABASEFORGE_SQL")??"";if(mode=="query"&&!ReadOnly(sql))return new ToolResult(false,"ODBC read query accepts SELECT, WITH, or EXPLAIN only.",string.Empty);if(mode!="test"&&string.IsNullOrWhiteSpace(sql))return new ToolResult(false,"Set DATABASEFORGE_SQL for this session.",string.Empty);
// Each script reads $env:DATABASEFORGE_ODBC and $env:DATABASEFORGE_SQL inside the child process,
// so neither value appears on the command line. Each script prints a compact JSON object with
// success set. Query reads inside a provider transaction that is then rolled back, and its output
// goes through ConvertTo-Json with depth 5; execute wraps the statement in a committed transaction.
var script=mode=="test"?"$c=[Data.Odbc.OdbcConnection]::new($env:DATABASEFORGE_ODBC);$c.Open();$v=$c.ServerVersion;$c.Close();@{success=$true;serverVersion=$v}|ConvertTo-Json -Compress":mode=="query"?"$c=[Data.Odbc.OdbcConnection]::new($env:DATABASEFORGE_ODBC);$c.Open();$t=$c.BeginTransaction();$q=$c.CreateCommand();$q.Transaction=$t;$q.CommandText=$env:DATABASEFORGE_SQL;$a=New-Object Data.DataTable;$a.Load($q.ExecuteReader());$t.Rollback();$c.Close();@{success=$true;rows=$a.Rows.Count;data=$a}|ConvertTo-Json -Depth 5 -Compress":"$c=[Data.Odbc.OdbcConnection]::new($env:DATABASEFORGE_ODBC);$c.Open();$t=$c.BeginTransaction();$q=$c.CreateCommand();$q.Transaction=$t;$q.CommandText=$env:DATABASEFORGE_SQL;$n=$q.ExecuteNonQuery();$t.Commit();$c.Close();@{success=$true;affected=$n}|ConvertTo-Json -Compress";
// With $ErrorActionPreference set to Stop, any failure is caught and written to the error stream,
// and the process exits with code 1. On failure the result from Command.Run is returned as is; on
// success its output becomes the JSON printed by the script.
var r=await Command.Run("powershell.exe","-NoProfile -ExecutionPolicy Bypass -Command \"$ErrorActionPreference='Stop';try{"+script+"}catch{Write-Error $_.Exception.Message;exit 1}\"",ct);return r.Success?new ToolResult(true,"ODBC operation completed without exposing the connection string.",r.Output):r;}
/// <summary>
/// All four combinations of machine or user hive and 64-bit or 32-bit view are read, so a driver
/// registered in several views appears once per view. A hive or view that cannot be opened is
/// skipped without a finding.
/// </summary>
static void ScanOdbc(ScanSnapshot snapshot){foreach(var hive in new[]{RegistryHive.LocalMachine,RegistryHive.CurrentUser})foreach(var view in new[]{RegistryView.Registry64,RegistryView.Registry32})try{using var b=RegistryKey.OpenBaseKey(hive,view);using var drivers=b.OpenSubKey(@"SOFTWARE\ODBC\ODBCINST.INI\ODBC Drivers");if(drivers==null)continue;foreach(var name in drivers.GetValueNames())snapshot.Findings.Add(new Finding("ODBC drivers",name,drivers.GetValue(name)?.ToString()??"Installed",view.ToString(),"Registered Windows ODBC driver.",$"{hive} {view}","Info"));}catch{}}
/// <summary>
/// Reparse points are skipped, so junctions and symbolic links are not followed into loops.
/// Inaccessible folders are ignored. The extension match ignores case, so APP.DB is included.
/// </summary>
static IEnumerable<string> EnumerateDatabases(string root){try{var opts=new EnumerationOptions{RecurseSubdirectories=true,IgnoreInaccessible=true,ReturnSpecialDirectories=false,AttributesToSkip=FileAttributes.ReparsePoint};return Directory.EnumerateFiles(root,"*",opts).Where(x=>new[]{".db",".sqlite",".sqlite3",".db3"}.Contains(Path.GetExtension(x),StringComparer.OrdinalIgnoreCase));}catch{return Array.Empty<string>();}}
/// <summary>
/// Only files whose first 16 bytes equal the standard SQLite header "SQLite format 3" plus a NUL
/// are accepted. Shorter files and files that cannot be read return false.
/// </summary>
static bool IsSqlite(string file){try{using var s=File.OpenRead(file);Span<byte> b=stackalloc byte[16];return s.Read(b)==16&&System.Text.Encoding.ASCII.GetString(b)=="SQLite format 3\0";}catch{return false;}}
/// <summary>
/// The path is made absolute before the connection string is built. ReadWriteCreate creates a
/// missing file, which Create and Backup rely on. busy_timeout lets statements wait up to 5000 ms
/// for locks held by other connections before failing.
/// </summary>
static SqliteConnection Open(string file,bool readOnly){var b=new SqliteConnectionStringBuilder{DataSource=Path.GetFullPath(file),Mode=readOnly?SqliteOpenMode.ReadOnly:SqliteOpenMode.ReadWriteCreate,Cache=SqliteCacheMode.Private};var c=new SqliteConnection(b.ToString());c.Open();using var pragma=c.CreateCommand();pragma.CommandText="PRAGMA busy_timeout=5000";pragma.ExecuteNonQuery();return c;}
/// <summary>
/// A NULL scalar converts to 0.
/// </summary>
static long ScalarLong(SqliteConnection c,string sql){using var cmd=c.CreateCommand();cmd.CommandText=sql;return Convert.ToInt64(cmd.ExecuteScalar());}
/// <summary>
/// A NULL scalar yields an empty string.
/// </summary>
static string ScalarText(SqliteConnection c,string sql){using var cmd=c.CreateCommand();cmd.CommandText=sql;return cmd.ExecuteScalar()?.ToString()??string.Empty;}
/// <summary>
/// Gate for every SQLite handler: the path must be non-blank, must exist and must carry the SQLite
/// header.
/// </summary>
static bool Valid(string file)=>!string.IsNullOrWhiteSpace(file)&&File.Exists(file)&&IsSqlite(file);
static bool ReadOnly(string sql){var stripped=Regex.Replace(sql ?? string.Empty, @"^\s*(?:--[^\r\n]*(?:\r?\n|$)|/\*.*?\*/\s*)*", string.Empty, RegexOptions.Singleline).TrimStart();return Regex.IsMatch(stripped, @"^(SELECT|WITH|EXPLAIN)\b",RegexOptions.IgnoreCase)||(!stripped.Contains('=')&&Regex.IsMatch(stripped, @"^PRAGMA\s+(table_info|index_list|index_info|foreign_key_list|database_list|compile_options|integrity_check|quick_check|page_count|page_size|freelist_count|user_version)\b",RegexOptions.IgnoreCase));}
/// <summary>
/// The session variable takes precedence over the workspace text held in Endpoints. When both are
/// null, the SQL is empty and fails later checks.
/// </summary>
static string Sql(ForgeSettings settings)=>Environment.GetEnvironmentVariable("DATABASEFORGE_SQL")??settings.Endpoints??string.Empty;
/// <summary>
/// DBNull becomes null so JSON writes null and CSV an empty field. Byte arrays become Base64 text;
/// other values pass through unchanged.
/// </summary>
static object? Normalize(object? value)=>value is null or DBNull?null:value is byte[] b?Convert.ToBase64String(b):value;
/// <summary>
/// Every field is quoted and inner quotes are doubled; for example, say "hi" becomes "say ""hi""".
/// </summary>
static string Csv(string value)=>"\""+value.Replace("\"","\"\"")+"\"";
/// <summary>
/// PATH entries are searched in order and the first existing name.exe wins. Entries that are
/// malformed as paths are skipped.
/// </summary>
static string? FindCommand(string name){foreach(var p in (Environment.GetEnvironmentVariable("PATH")??"").Split(Path.PathSeparator)){try{var c=Path.Combine(p.Trim(),name+".exe");if(File.Exists(c))return c;}catch{}}return null;}
/// <summary>
/// The full path is percent-escaped after the SQLITE:: tag, so separators and spaces survive as one
/// opaque token inside a finding.
/// </summary>
static string Encode(string file)=>"SQLITE::"+Uri.EscapeDataString(Path.GetFullPath(file));
/// <summary>
/// The tag is eight characters long, so value[8..] is the escaped path. A null or untagged value
/// yields an empty string.
/// </summary>
static string Decode(string value)=>value?.StartsWith("SQLITE::")==true?Uri.UnescapeDataString(value[8..]):string.Empty;
/// <summary>
/// Characters other than letters, digits, dash, dot and underscore become underscores; for example,
/// "my db(1)" becomes "my_db_1_".
/// </summary>
static string Safe(string value)=>string.Concat(value.Select(c=>char.IsLetterOrDigit(c)||c=='-'||c=='.'||c=='_'?c:'_'));
/// <summary>
/// The Safe file stem, a dash, the first eight hex digits of the SHA-256 of the full path and a dash, so
/// databases sharing a name in other folders, or a stem that extends this one, do not match.
/// </summary>
static string BackupPrefix(string file)=>Safe(Path.GetFileNameWithoutExtension(file))+"-"+Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(file))))[..8]+"-";
/// <summary>
/// Binary units are used; for example, 1572864 bytes is 1.5 MB, and 500 bytes prints as 500 B.
/// </summary>
static string Size(long n)=>n>=1073741824?$"{n/1073741824d:0.00} GB":n>=1048576?$"{n/1048576d:0.0} MB":n>=1024?$"{n/1024d:0.0} KB":$"{n} B";
/// <summary>
/// Both folders are recomputed on each access under the settings data directory and are created
/// only when something is written.
/// </summary>
static string Backups=>Path.Combine(SettingsStore.DataDirectory,"Backups");
static string Exports=>Path.Combine(SettingsStore.DataDirectory,"Exports");
}
