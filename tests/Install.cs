/*
 * Builds a throwaway install of one launcher exe and runs it under mono. The constructor copies
 * the exe and points current.txt at A. Release adds a release directory whose node.exe is a
 * logging shell script. Start or Run launch the exe with Env layered over the inherited
 * environment, Calls reads back what each node.exe saw, and Dispose deletes the whole root.
 */
using System.Diagnostics;
using System.Text;
using Xunit;

// A temporary install root holding a copy of a built exe and a current.txt naming release A, run under mono as a
// user runs it. Each release's node.exe is a shell script that appends how it was started to calls.log and exits
// with the code that the test asks for.
sealed class Install : IDisposable
{
    /// <summary>
    /// Release directories are named by only the first 24 of these 64 characters.
    /// </summary>
    public static readonly string A = new string('a', 64), B = new string('b', 64);
    public readonly string Root = Directory.CreateTempSubdirectory().FullName;
    public readonly Dictionary<string, string> Env = new Dictionary<string, string>();
    readonly string exe, log;

    public Install(string name)
    {
        exe = Path.Combine(Root, name + ".exe");
        log = Path.Combine(Root, "calls.log");
        // The test binary sits in bin/<config>/<framework>, so its parent directory's name (for
        // example Debug) picks the matching build of the exe under test.
        string config = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
        File.Copy(Path.Combine(AppContext.BaseDirectory, "../../../..", name, "bin", config, "net48", name + ".exe"), exe);
        Current(A);
    }

    /// <summary>
    /// Empty when no node.exe has run yet, since only the script's first append creates the log.
    /// </summary>
    public string[] Calls => File.Exists(log) ? File.ReadAllLines(log) : [];

    public void Current(string id) => File.WriteAllText(Path.Combine(Root, "current.txt"), id + "\n");

    public string Release(string id, int code, string then = "", string payload = null)
    {
        string release = Path.Combine(Root, "releases", id.Substring(0, 24)), node = Path.Combine(release, "node.exe");
        Directory.CreateDirectory(release);
        File.WriteAllText(Path.Combine(release, ".payload-id"), payload ?? id);
        // Fields are separated by '|'. ${PATH%%;*} keeps PATH up to its first ';', and
        // NODE_OPTIONS logs as none only when it is unset.
        File.WriteAllText(node, "#!/bin/sh\necho \"$*|$PWD|$LANSAVEX_DATA_DIR|$LANSAVEX_INSTALL_ROOT|$LANSAVEX_APP_ROOT|${PATH%%;*}|" +
            "${NODE_OPTIONS-none}|$LANSAVEX_CENTER_SUPERVISED|$LANSAVEX_ENTERPRISE_DATA\" >> " + log + "\n" + then + "\nexit " + code + "\n");
        // Without the execute bit the script could not be started as node.exe.
        File.SetUnixFileMode(node, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return release;
    }

    public Process Start(params string[] args)
    {
        ProcessStartInfo start = new ProcessStartInfo("mono") { RedirectStandardError = true, StandardErrorEncoding = Encoding.UTF8 };
        start.ArgumentList.Add(exe);
        foreach (string arg in args) start.ArgumentList.Add(arg);
        start.Environment["LANG"] = "C.UTF-8";
        // Applied after LANG, so a test's Env entry can still override it.
        foreach (var pair in Env) start.Environment[pair.Key] = pair.Value;
        return Process.Start(start);
    }

    public (int Code, string Error) Run(params string[] args)
    {
        using Process process = Start(args);
        return (Exit(process), process.StandardError.ReadToEnd());
    }

    public static int Exit(Process process)
    {
        // On timeout the whole process tree is killed, so neither the exe nor its node.exe
        // outlives the test.
        if (!process.WaitForExit(30000))
        {
            process.Kill(true);
            Assert.Fail(process.StartInfo.FileName + " was still running after 30 s");
        }
        return process.ExitCode;
    }

    public void Dispose() => Directory.Delete(Root, true);
}
