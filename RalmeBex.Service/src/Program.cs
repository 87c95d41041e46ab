/*
 * Runs as a Windows service that hosts VpnWorker, unless started with a single install or
 * uninstall argument, which registers or removes that service and exits. ServiceInstaller drives
 * the Service Control Manager by running sc.exe once per step and returns its exit code as the
 * process result.
 */
using Microsoft.Extensions.Hosting;

namespace RalmeBex.Service;

internal static class Program
{
    private static int Main(string[] args)
    {
        // Only exactly one argument is checked, case-insensitively; any other count or word falls
        // through to running the host.
        if (args.Length == 1)
        {
            switch (args[0].ToLowerInvariant())
            {
                case "install": return ServiceInstaller.Install();
                case "uninstall": return ServiceInstaller.Uninstall();
            }
        }

        HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);
        // The host's service name is ServiceInstaller.Name, so it matches the name that Install
        // registers with the SCM.
        builder.Services.AddWindowsService(o => o.ServiceName = ServiceInstaller.Name);
        builder.Services.AddHostedService<VpnWorker>();
        // Run blocks until the host stops, so 0 is returned only after shutdown.
        builder.Build().Run();
        return 0;
    }
}

/// <summary>Регистрация/удаление службы Windows через SCM (sc.exe).</summary>
internal static class ServiceInstaller
{
    internal const string Name = "RalmeBexService";

    public static int Install()
    {
        string exe = Environment.ProcessPath
            ?? throw new InvalidOperationException("no exe path");
        // Each option name and its value are passed as separate arguments.
        int rc = Sc("create", Name, "binPath=", exe, "start=", "auto", "DisplayName=", "RalmeBex Service");
        // The description step's exit code is ignored and does not affect the result.
        Sc("description", Name, "Поднимает VPN-туннель Rebirth (TUN, маршрутизация).");
        int started = Sc("start", Name);
        // A failed create wins; otherwise the start code is returned, e.g. create 0 and start 5
        // gives 5.
        return rc != 0 ? rc : started;
    }

    public static int Uninstall()
    {
        // stop не проходит, если служба не запущена; результат решает delete.
        Sc("stop", Name);
        return Sc("delete", Name);
    }

    /// <summary>Код выхода sc.exe; 1 — если он не запустился или не завершился за 15 с.</summary>
    private static int Sc(params string[] args)
    {
        var psi = new System.Diagnostics.ProcessStartInfo("sc.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList quotes each element on its own, so an exe path with spaces stays one
        // argument.
        foreach (string a in args) psi.ArgumentList.Add(a);
        try
        {
            using var p = System.Diagnostics.Process.Start(psi);
            // A timeout also yields 1, even though sc.exe may still be running.
            return p is not null && p.WaitForExit(15000) ? p.ExitCode : 1;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"sc.exe: {ex.Message}");
            return 1;
        }
    }
}
