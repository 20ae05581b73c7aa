namespace DatabaseForgeUltimate;
public interface IProductAdapter{string Product{get;}string Brand{get;}string Tagline{get;}string InventoryTitle{get;}IReadOnlyList<ToolSpec> Tools{get;}Task<ScanSnapshot> ScanAsync(ForgeSettings settings,CancellationToken ct=default);Task<ToolResult> RunAsync(string toolId,Finding target,ForgeSettings settings,CancellationToken ct=default);}
/// <summary>
/// RequiresConfirmation marks the tools that change files or remote data; the start asks before running them.
/// </summary>
public sealed record ToolSpec(string Id,string Title,string Description,bool RequiresConfirmation=false);
public sealed record Finding(string Category,string Name,string Status,string Value,string Detail,string Path,string Severity);
public sealed record ToolResult(bool Success,string Message,string Output);
public sealed class ScanSnapshot{public List<Finding> Findings{get;}=new();public string? Error{get;set;}}
/// <summary>
/// Root is the SQLite root folder (empty: the Documents folder); Endpoints is the SQL workspace text.
/// </summary>
public sealed class ForgeSettings{public string Root{get;set;}=string.Empty;public string Endpoints{get;set;}=string.Empty;}
