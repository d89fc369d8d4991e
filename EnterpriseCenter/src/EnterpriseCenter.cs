/*
 * Starts the Node enterprise service from the release folder named in current.txt and waits for
 * it, starting it again when it exits with code 78 and current.txt now names a different release.
 * InstalledVersion resolves and checks that release and sets up the child's environment; Main then
 * adds the supervision and data-folder variables before each start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

internal static class EnterpriseCenter {
  private static int Main(string[] args) {
    try {
      // Only no arguments or exactly "--setup" are accepted; anything else reaches the catch,
      // which prints the usage text to stderr and returns 1.
      if (args.Length > 1 || (args.Length == 1 && args[0] != "--setup")) {
        throw new ArgumentException(
          "运行 EnterpriseCenter.exe 启动企业中心，加 --setup 开通首位管理员。"
        );
      }
      for (;;) {
        string release = InstalledVersion.Current();
        ProcessStartInfo start = new ProcessStartInfo(
          Path.Combine(release, "node.exe"),
          "business/enterprise-service.mjs" + (args.Length == 1 ? " --setup" : "")
        );
        start.WorkingDirectory = release;
        start.UseShellExecute = false;
        InstalledVersion.SetEnvironment(start, release);
        start.EnvironmentVariables["LANSAVEX_CENTER_SUPERVISED"] = "1";
        // An LANSAVEX_ENTERPRISE_DATA value inherited from the parent environment is kept; the data
        // folder defaults to beside the install root only when it is unset or empty.
        if (string.IsNullOrEmpty(start.EnvironmentVariables["LANSAVEX_ENTERPRISE_DATA"])) {
          start.EnvironmentVariables["LANSAVEX_ENTERPRISE_DATA"] = Path.Combine(InstalledVersion.Root, "enterprise-data");
        }
        using (Process process = Process.Start(start)) {
          process.WaitForExit();
          // The loop repeats only when there was no --setup, the exit code is 78 and current.txt
          // has changed; in every other case the child's exit code is returned.
          if (process.ExitCode != 78 || args.Length != 0 || InstalledVersion.Current() == release) {
            return process.ExitCode;
          }
        }
      }
    } catch (Exception error) {
      Console.Error.WriteLine(error.Message);
      return 1;
    }
  }
}

internal static class InstalledVersion {
  internal static readonly string Root =
    AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

  internal static string Current() {
    string id = File.ReadAllText(Path.Combine(Root, "current.txt")).Trim();
    // The id must be exactly 64 lowercase hex characters; the folder uses the first 24, and the
    // full id in .payload-id must match.
    if (!Regex.IsMatch(id, @"\A[a-f0-9]{64}\z")) {
      throw new InvalidDataException("安装版本记录无效。");
    }
    string release = Path.Combine(Root, "releases", id.Substring(0, 24));
    if (File.ReadAllText(Path.Combine(release, ".payload-id")).Trim() != id) {
      throw new InvalidDataException("当前程序版本与安装记录不符。");
    }
    return release;
  }

  internal static void SetEnvironment(ProcessStartInfo start, string release) {
    start.EnvironmentVariables["LANSAVEX_INSTALL_ROOT"] = Root;
    start.EnvironmentVariables["LANSAVEX_APP_ROOT"] = release;
    // The release folders are searched before the inherited PATH.
    start.EnvironmentVariables["PATH"] =
      release + ";" +
      Path.Combine(release, "tools") + ";" +
      Path.Combine(release, "runtime", "node_modules", ".bin") + ";" +
      Environment.GetEnvironmentVariable("PATH");
    // Removing these keeps inherited Node settings from changing how the child runs.
    start.EnvironmentVariables.Remove("NODE_OPTIONS");
    start.EnvironmentVariables.Remove("NODE_PATH");
  }
}
