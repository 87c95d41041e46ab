using System.Windows;
using RalmeBex.App.ViewModels;

namespace RalmeBex.App;

/// <summary>Запуск: view-model, окно (или сразу в трей при «Запускать свёрнутым»).</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var vm = new MainViewModel();
        var window = new MainWindow(vm);
        if (!vm.StartMinimized) window.Show();
    }
}
