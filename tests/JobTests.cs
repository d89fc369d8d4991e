/*
 * Runs each launcher end to end through Install and checks its exit code, its stderr and the
 * calls.log lines written by the fake node.exe. The IxleRex tests cover starting and failure
 * reporting. The EnterpriseCenter tests cover exit-code passthrough, --setup, restarts and the
 * checks on arguments and the install record.
 */
using System.Diagnostics;
using Xunit;

// One test a job of shared/JOBS.md, numbered as there.
public class JobTests
{
    [Fact]
    public void Job1_LauncherStartsCurrentRelease()
    {
        using Install install = new Install("IxleRex");
        string release = install.Release(Install.A, 0);
        // Set here yet logged as none below, so the launcher must start node without NODE_OPTIONS.
        install.Env["NODE_OPTIONS"] = "--no-warnings";
        Assert.Equal(0, install.Run().Code);
        Assert.True(Directory.Exists(install.Root + "/data"));
        // Fields in order: arguments, working directory, data dir, install root, app root, first
        // PATH entry, NODE_OPTIONS, supervised flag, enterprise data.
        Assert.Equal([$"business/launch.mjs|{release}|{install.Root}/data|{install.Root}|{release}|{release}|none||"], install.Calls);

        // A node still running after 1.8 s counts as started, whatever it exits with later.
        install.Release(Install.A, 1, "sleep 3");
        Assert.Equal(0, install.Run().Code);
    }

    [Fact]
    public void Job2_LauncherReportsFailedStartInMessageBox()
    {
        using Install install = new Install("IxleRex");
        install.Release(Install.A, 2);
        BoxThenExit1(install);
        // A .payload-id that differs from current.txt must also bring up the box, but without
        // starting node, so only the first round's call is logged.
        install.Release(Install.A, 0, payload: Install.B);
        BoxThenExit1(install);
        Assert.Single(install.Calls);
    }

    static void BoxThenExit1(Install install)
    {
        using Process launcher = install.Start();
        // timeout exits 0 only if xdotool finds a visible window named exactly OK within 30 s.
        int shown = Install.Exit(Process.Start("timeout", "30 xdotool search --sync --onlyvisible --name ^OK$"));
        Install.Exit(Process.Start("xdotool", "key Return"));
        Assert.Equal(1, Install.Exit(launcher));
        Assert.Equal(0, shown);
    }

    [Fact]
    public void Job3_CenterRunsServiceAndReturnsItsCode()
    {
        using Install install = new Install("EnterpriseCenter");
        string release = install.Release(Install.A, 3);
        install.Env["NODE_OPTIONS"] = "--no-warnings";
        Assert.Equal(3, install.Run().Code);
        install.Env["LANSAVEX_ENTERPRISE_DATA"] = "/srv/data";
        Assert.Equal(3, install.Run().Code);
        // Data dir is empty and the supervised flag is 1. Enterprise data defaults to
        // enterprise-data under the root unless the environment supplies one.
        string started = $"business/enterprise-service.mjs|{release}||{install.Root}|{release}|{release}|none|1|";
        Assert.Equal([started + install.Root + "/enterprise-data", started + "/srv/data"], install.Calls);
    }

    [Fact]
    public void Job4_CenterPassesSetupOnAndNeverRestarts()
    {
        using Install install = new Install("EnterpriseCenter");
        // Without --setup, exiting 78 after repointing current.txt leads to a restart, as Job 5
        // shows. Here only the one call may appear.
        install.Release(Install.A, 78, $"echo {Install.B} > {install.Root}/current.txt");
        install.Release(Install.B, 0);
        Assert.Equal(78, install.Run("--setup").Code);
        Assert.Equal(["business/enterprise-service.mjs --setup"], install.Calls.Select(call => call.Split('|')[0]));
    }

    [Fact]
    public void Job5_CenterRestartsOnlyIntoAnUpdatedRelease()
    {
        // The first release names the second in current.txt and exits 78; the second exits 78 with it unchanged.
        using Install install = new Install("EnterpriseCenter");
        string first = install.Release(Install.A, 78, $"echo {Install.B} > {install.Root}/current.txt");
        string second = install.Release(Install.B, 78);
        Assert.Equal(78, install.Run().Code);
        // The second field is the working directory, which shows which release ran.
        Assert.Equal([first, second], install.Calls.Select(call => call.Split('|')[1]));
    }

    [Fact]
    public void Job6_CenterRefusesWrongUseAndBadInstallRecord()
    {
        using Install install = new Install("EnterpriseCenter");
        install.Release(Install.A, 0, payload: Install.B);
        string usage = "运行 EnterpriseCenter.exe 启动企业中心，加 --setup 开通首位管理员。\n";
        Assert.Equal((1, usage), install.Run("--start"));
        Assert.Equal((1, usage), install.Run("--setup", "--setup"));
        Assert.Equal((1, "当前程序版本与安装记录不符。\n"), install.Run());
        // The same id in uppercase must fail as an invalid record rather than as a version
        // mismatch.
        install.Current(Install.A.ToUpperInvariant());
        Assert.Equal((1, "安装版本记录无效。\n"), install.Run());
        // None of these refusals may reach node.exe.
        Assert.Empty(install.Calls);
    }
}
