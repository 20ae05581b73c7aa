using System.Diagnostics;
namespace DatabaseForgeUltimate;
public static class Command{
/// <summary>
/// Starts the program without a shell, inheriting the environment and capturing both streams. Exit code 0
/// succeeds with standard output; otherwise the message is standard error, or the exit code where that is
/// empty. Cancelling the token kills the child process tree.
/// </summary>
public static async Task<ToolResult> Run(string fileName,string arguments,CancellationToken ct){using var p=new Process{StartInfo=new ProcessStartInfo(fileName,arguments){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true,CreateNoWindow=true}};p.Start();var output=p.StandardOutput.ReadToEndAsync();var error=p.StandardError.ReadToEndAsync();try{await p.WaitForExitAsync(ct);}catch(OperationCanceledException){p.Kill(true);throw;}var o=await output;var e=(await error).Trim();return p.ExitCode==0?new ToolResult(true,"Command completed.",o):new ToolResult(false,e.Length>0?e:$"Exit code {p.ExitCode}.",o);}}
