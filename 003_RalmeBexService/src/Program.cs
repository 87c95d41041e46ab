using Microsoft.Extensions.Hosting;
using RalmeBex.Service;

namespace RalmeBex.Service;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length == 1)
        {
            switch (args[0].ToLowerInvariant())
            {
                case "install": return ServiceInstaller.Install();
                case "uninstall": return ServiceInstaller.Uninstall();
            }
        }

        HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(o => o.ServiceName = ServiceInstaller.Name);
        builder.Services.AddHostedService<VpnWorker>();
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
        Sc("create", Name, "binPath=", exe, "start=", "auto", "DisplayName=", "RalmeBex Service");
        Sc("description", Name, "Поднимает VPN-туннель Rebirth (TUN, маршрутизация).");
        Sc("start", Name);
        return 0;
    }

    public static int Uninstall()
    {
        Sc("stop", Name);
        Sc("delete", Name);
        return 0;
    }

    private static void Sc(params string[] args)
    {
        var psi = new System.Diagnostics.ProcessStartInfo("sc.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (string a in args) psi.ArgumentList.Add(a);
        try
        {
            var p = System.Diagnostics.Process.Start(psi);
            p?.WaitForExit(15000);
        }
        catch
        {
        }
    }
}
