// Stands in for System.Management.Automation.PowerShell (Windows PowerShell's in-process engine).
// Here the command (a .ps1 path or command name) and its parameters are handed to a real `pwsh`
// found on PATH. A small wrapper script, passed with -EncodedCommand, carries the request as a
// base64 JSON blob (command, parameters, host assemblies, result file), so no value is ever
// parsed as PowerShell text. The wrapper runs `& $command @parameters`, writes every output object
// as {type, text, json} (ConvertTo-Json) and every error record's message to the result file, and
// this side rebuilds the objects: into the reported type when that type is loaded in this process
// (e.g. a PSOutput the script created with New-Object), otherwise into the JSON form.
// The host's own (non-framework) assemblies are loaded into pwsh first, as an in-process
// runspace would see them, so the script can create the host's types.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace System.Management.Automation
{
    public sealed class PowerShell : IDisposable
    {
        private string command;
        private readonly Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly object sync = new object();
        private Process process;
        private string resultPath;
        private bool disposed;

        private PowerShell() { }

        public static PowerShell Create() => new PowerShell();

        public Runspace Runspace { get; set; }

        public PSDataStreams Streams { get; } = new PSDataStreams();

        public PowerShell AddCommand(string cmdlet)
        {
            if (string.IsNullOrEmpty(cmdlet)) throw new ArgumentNullException(nameof(cmdlet));
            if (command != null) throw new NotSupportedException("This stand-in runs a single command per PowerShell object.");
            command = cmdlet;
            return this;
        }

        public PowerShell AddParameter(string parameterName, object value)
        {
            if (string.IsNullOrEmpty(parameterName)) throw new ArgumentNullException(nameof(parameterName));
            if (command == null) throw new InvalidOperationException("A command is required to add a parameter.");
            parameters[parameterName] = value;
            return this;
        }

        public IAsyncResult BeginInvoke()
        {
            if (disposed) throw new ObjectDisposedException(nameof(PowerShell));
            if (command == null) throw new InvalidOperationException("No commands are specified.");
            if (Runspace != null && !Runspace.IsOpen) throw new InvalidOperationException("The runspace is not open.");
            string pwsh = FindPwsh();
            Runspace?.Attach(this);
            // Start the process here so a failure to start is reported by BeginInvoke itself.
            StartPwsh(pwsh);
            return Task.Run(() => Collect());
        }

        public PSDataCollection<PSObject> EndInvoke(IAsyncResult asyncResult)
        {
            if (!(asyncResult is Task<PSDataCollection<PSObject>> task))
                throw new ArgumentException("The result was not returned by BeginInvoke of this object.", nameof(asyncResult));
            return task.GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            disposed = true;
            StopProcess();
        }

        /// <summary>Kills the pwsh process of this object, and the processes it started, if it is
        /// still running. The `pwsh` of the dotnet tool is a shim that runs `dotnet pwsh.dll` as a
        /// child, so killing the shim alone would leave the script running.</summary>
        internal void StopProcess()
        {
            lock (sync)
            {
                if (process == null) return;
                try
                {
                    if (process.HasExited) return;
                    var tree = Descendants(process.Id);
                    process.Kill();
                    foreach (int pid in tree)
                    {
                        try { using (var child = Process.GetProcessById(pid)) child.Kill(); }
                        catch (ArgumentException) { }
                        catch (InvalidOperationException) { }
                        catch (System.ComponentModel.Win32Exception) { }
                    }
                }
                catch (InvalidOperationException) { }
                catch (System.ComponentModel.Win32Exception) { }
            }
        }

        /// <summary>Ids of the processes below the given one, read from /proc (empty where there is
        /// no /proc).</summary>
        private static List<int> Descendants(int root)
        {
            var found = new List<int>();
            if (!Directory.Exists("/proc")) return found;
            var children = new Dictionary<int, List<int>>();
            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(dir), out int pid)) continue;
                string stat;
                try { stat = File.ReadAllText(Path.Combine(dir, "stat")); } catch (IOException) { continue; } catch (UnauthorizedAccessException) { continue; }
                // "pid (comm) state ppid ..."; comm may hold spaces and parentheses.
                var fields = stat.Substring(stat.LastIndexOf(')') + 1).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length < 2 || !int.TryParse(fields[1], out int ppid)) continue;
                if (!children.TryGetValue(ppid, out var list)) children[ppid] = list = new List<int>();
                list.Add(pid);
            }
            var queue = new Queue<int>();
            queue.Enqueue(root);
            while (queue.Count > 0)
            {
                if (!children.TryGetValue(queue.Dequeue(), out var list)) continue;
                foreach (int pid in list) { found.Add(pid); queue.Enqueue(pid); }
            }
            return found;
        }

        private static string FindPwsh()
        {
            string name = Path.DirectorySeparatorChar == '\\' ? "pwsh.exe" : "pwsh";
            foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                if (dir.Length == 0) continue;
                string candidate;
                try { candidate = Path.Combine(dir.Trim('"'), name); } catch (ArgumentException) { continue; }
                if (File.Exists(candidate)) return candidate;
            }
            throw new FileNotFoundException("'" + name + "' was not found on PATH; the PowerShell stand-in runs every command with it.", name);
        }

        /// <summary>Assemblies of this process that are not part of the framework, so the script can use
        /// the host's types (as it could in an in-process runspace).</summary>
        private static List<string> HostAssemblies()
        {
            string frameworkDir = Path.GetDirectoryName(typeof(object).Assembly.Location) ?? "";
            var self = typeof(PowerShell).Assembly;
            var paths = new List<string>();
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm == self || asm.IsDynamic || asm.GlobalAssemblyCache) continue;
                string location;
                try { location = asm.Location; } catch (NotSupportedException) { continue; }
                if (string.IsNullOrEmpty(location)) continue;
                if (frameworkDir.Length > 0 && location.StartsWith(frameworkDir, StringComparison.OrdinalIgnoreCase)) continue;
                paths.Add(location);
            }
            return paths;
        }

        private void StartPwsh(string pwsh)
        {
            resultPath = Path.GetTempFileName();
            var request = new JObject
            {
                ["command"] = command,
                ["parameters"] = JObject.FromObject(parameters),
                ["assemblies"] = new JArray(HostAssemblies()),
                ["resultPath"] = resultPath,
            };
            string requestB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(request.ToString(Formatting.None)));
            string script = WrapperScript.Replace("__REQUEST__", requestB64);
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));

            var psi = new ProcessStartInfo(pwsh, "-NoLogo -NoProfile -NonInteractive -EncodedCommand " + encoded)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            psi.EnvironmentVariables["POWERSHELL_TELEMETRY_OPTOUT"] = "1";
            psi.EnvironmentVariables["POWERSHELL_UPDATECHECK"] = "Off";

            lock (sync)
            {
                if (disposed) throw new ObjectDisposedException(nameof(PowerShell));
                process = Process.Start(psi);
            }
            process.StandardInput.Close();
        }

        private PSDataCollection<PSObject> Collect()
        {
            try
            {
                // Drain both pipes so a chatty script cannot block on a full pipe; stdout (host
                // writes) is not part of the pipeline output and is dropped.
                var stderr = process.StandardError.ReadToEndAsync();
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                string errText = stderr.Result;
                string json = File.Exists(resultPath) ? File.ReadAllText(resultPath, Encoding.UTF8) : "";
                if (json.Trim().Length == 0)
                    throw new RuntimeException("pwsh ended (exit code " + process.ExitCode + ") without reporting a result. " + errText.Trim());
                return Rebuild(JObject.Parse(json));
            }
            finally
            {
                try { File.Delete(resultPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        private PSDataCollection<PSObject> Rebuild(JObject result)
        {
            foreach (var e in result["errors"] as JArray ?? new JArray())
                Streams.Error.Add(new ErrorRecord(new RuntimeException((string)e)));

            if (result["failure"] is JObject failure)
            {
                string message = (string)failure["message"];
                if ((bool?)failure["security"] == true) throw new PSSecurityException(message);
                throw new RuntimeException(message);
            }

            var output = new PSDataCollection<PSObject>();
            foreach (var item in result["items"] as JArray ?? new JArray())
            {
                if (item.Type != JTokenType.Object) { output.Add(null); continue; }
                output.Add(new PSObject(ToObject((string)item["type"], (string)item["json"]), (string)item["text"]));
            }
            return output;
        }

        private static object ToObject(string typeName, string json)
        {
            if (json == null) return null;
            Type type = ResolveType(typeName);
            if (type != null)
            {
                try { return JsonConvert.DeserializeObject(json, type); }
                catch (JsonException) { }
                catch (ArgumentException) { }
                catch (InvalidCastException) { }
            }
            return JToken.Parse(json);
        }

        private static Type ResolveType(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            Type type = Type.GetType(name, false);
            if (type != null) return type;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try { type = asm.GetType(name, false); } catch (Exception ex) when (ex is ArgumentException || ex is IOException || ex is TypeLoadException) { type = null; }
                if (type != null) return type;
            }
            return null;
        }

        // Runs in pwsh. Errors go to the error list (with the message pwsh gives), a terminating
        // error or a PSSecurityException (execution policy) to "failure"; Write-Host output (stream 6)
        // is dropped, as an in-process runspace without a host would not return it as output.
        private const string WrapperScript = @"
$ErrorActionPreference = 'Continue'
$req = [Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('__REQUEST__')) | ConvertFrom-Json -AsHashtable -DateKind String
$known = @{}
foreach ($a in [AppDomain]::CurrentDomain.GetAssemblies()) { $known[$a.GetName().Name] = $true }
foreach ($p in ([AppContext]::GetData('TRUSTED_PLATFORM_ASSEMBLIES') -split [IO.Path]::PathSeparator)) {
    if ($p) { $known[[IO.Path]::GetFileNameWithoutExtension($p)] = $true }
}
foreach ($path in $req.assemblies) {
    try {
        $name = [Reflection.AssemblyName]::GetAssemblyName($path).Name
        if (-not $known.ContainsKey($name)) { $null = [Reflection.Assembly]::LoadFrom($path); $known[$name] = $true }
    } catch { }
}
$parameters = $req.parameters
if ($null -eq $parameters) { $parameters = @{} }
$items = [Collections.Generic.List[object]]::new()
$errors = [Collections.Generic.List[string]]::new()
$failure = $null
try {
    & $req.command @parameters 2>&1 6>$null | ForEach-Object {
        $o = $_
        if ($o -is [System.Management.Automation.ErrorRecord]) {
            $errors.Add([string]$o.Exception.Message)
        } elseif ($null -eq $o) {
            $items.Add($null)
        } else {
            $text = try { ""$o"" } catch { [string]$o.GetType() }
            $json = try { ConvertTo-Json -InputObject $o -Depth 8 -Compress -WarningAction SilentlyContinue } catch { $null }
            $items.Add(@{ type = $o.GetType().ToString(); text = $text; json = $json })
        }
    }
} catch {
    $failure = @{ message = $_.Exception.Message; security = ($_.Exception -is [System.Management.Automation.PSSecurityException]) }
}
$result = @{ items = $items; errors = $errors; failure = $failure } | ConvertTo-Json -Depth 4 -Compress
[IO.File]::WriteAllText($req.resultPath, $result, [Text.UTF8Encoding]::new($false))
";
    }
}
