/*
 * Runs as a Windows service that reads installation.json under the root folder, picks the active
 * release folder and starts that release's bundled python.exe on its entry script, passing the
 * root along. If that child process exits while the service is not stopping, the whole service
 * process exits with code 1. OnStop sets the stopping flag before killing the child, so a
 * deliberate stop does not trigger that exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.ServiceProcess;

sealed class DockService : ServiceBase
{
 readonly string root;
 Process agent; volatile bool stopping;
 DockService(string path, string name){root=path;ServiceName=name;CanStop=true;AutoLog=true;}
 protected override void OnStart(string[] args)
 {
  var manifest=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(root,"installation.json")));
  // The id must be exactly 20 lowercase hex characters, so it can hold no path separators or dots.
  var active=(string)manifest["active"];if(!Regex.IsMatch(active,"\\A[a-f0-9]{20}\\z"))throw new InvalidOperationException("Invalid release");
  var release=Path.Combine(root,"releases",active);
  agent=new Process{StartInfo=new ProcessStartInfo(Path.Combine(release,"runtime","python.exe"),Quote(Path.Combine(release,"app","runtime_entry.py"))+" --root "+Quote(root)){WorkingDirectory=root,UseShellExecute=false,CreateNoWindow=true}};
  agent.EnableRaisingEvents=true;agent.Exited+=(s,e)=>{if(!stopping)Environment.Exit(1);};
  if(!agent.Start())throw new InvalidOperationException("Agent did not start");
 }
 static string Quote(string s)
 {
  var b=new StringBuilder("\"");int n=0;
  // Backslashes are counted and held back; before a quote they are doubled plus one more escapes
  // the quote, so a\"b becomes a\\\"b, while elsewhere they pass through unchanged.
  foreach(var ch in s){if(ch=='\\'){n++;continue;}if(ch=='"')b.Append('\\',2*n+1);else b.Append('\\',n);n=0;b.Append(ch);}
  // Trailing backslashes are doubled so they cannot escape the closing quote: C:\dir\ becomes
  // "C:\dir\\".
  return b.Append('\\',2*n).Append('"').ToString();
 }
 /// <summary>
 /// After the kill it waits at most ten seconds for the child to exit.
 /// </summary>
 protected override void OnStop(){stopping=true;if(agent!=null&&!agent.HasExited){agent.Kill();agent.WaitForExit(10000);}}
 static void Main(string[] args)
 {
  // Exactly two arguments are required: the root path and a service name that must match the fixed
  // prefix plus eight hex digits.
  if(args.Length!=2||!Regex.IsMatch(args[1],"\\AGalraRix-[a-f0-9]{8}\\z"))throw new ArgumentException("Invalid service arguments");
  ServiceBase.Run(new DockService(Path.GetFullPath(args[0]),args[1]));
 }
}
