/*
 * Starts the bundled node.exe on business/launch.mjs from the release directory named in
 * current.txt, after checking that record against the release's .payload-id file. Main first
 * resolves and checks the release through InstalledVersion, then creates the data directory and
 * fills in the child's environment before starting it. Any exception along that path is shown in
 * an error dialog, and Main returns 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal static class InstalledVersion
{
    internal static readonly string Root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

    internal static string Current()
    {
        string current = File.ReadAllText(Path.Combine(Root, "current.txt")).Trim();
        // The record must be exactly 64 lowercase hex characters, so uppercase or any other length
        // is rejected.
        if (!Regex.IsMatch(current, @"\A[a-f0-9]{64}\z"))
            throw new InvalidDataException("安装版本记录无效。");
        // The folder is named by only the first 24 characters, so the .payload-id comparison below
        // ties it to the full 64-character value.
        string release = Path.Combine(Root, "releases", current.Substring(0, 24));
        if (File.ReadAllText(Path.Combine(release, ".payload-id")).Trim() != current)
            throw new InvalidDataException("当前程序版本与安装记录不符。");
        return release;
    }

    internal static void SetEnvironment(ProcessStartInfo start, string release)
    {
        start.EnvironmentVariables["LANSAVEX_INSTALL_ROOT"] = Root;
        start.EnvironmentVariables["LANSAVEX_APP_ROOT"] = release;
        // Release directories come first, so their executables take precedence over same-named
        // ones on the inherited PATH.
        start.EnvironmentVariables["PATH"] = release + ";" + Path.Combine(release, "tools") + ";" + Path.Combine(release, "runtime", "node_modules", ".bin") + ";" + Environment.GetEnvironmentVariable("PATH");
        // Inherited NODE_OPTIONS or NODE_PATH values would otherwise change how the child Node
        // process starts or resolves modules.
        start.EnvironmentVariables.Remove("NODE_OPTIONS");
        start.EnvironmentVariables.Remove("NODE_PATH");
    }
}

internal static class Launcher
{
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            string release = InstalledVersion.Current();
            string data = Path.Combine(InstalledVersion.Root, "data");
            Directory.CreateDirectory(data);
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(release, "node.exe"), "business/launch.mjs");
            start.WorkingDirectory = release;
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            start.EnvironmentVariables["LANSAVEX_DATA_DIR"] = data;
            InstalledVersion.SetEnvironment(start, release);
            using (Process process = Process.Start(start))
            {
                // The wait is capped at 1800 ms. A failure is raised only if the child exits
                // nonzero within that time. A child that is still running leaves Main returning 0.
                if (process.WaitForExit(1800) && process.ExitCode != 0)
                    throw new InvalidOperationException("工作台启动失败。错误代码 " + process.ExitCode + "。");
            }
            return 0;
        }
        catch (Exception error)
        {
            MessageBox.Show(error.Message, "恒远工作台", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
