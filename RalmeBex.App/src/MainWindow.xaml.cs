using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using RalmeBex.App.ViewModels;
using Forms = System.Windows.Forms;

namespace RalmeBex.App;

/// <summary>Окно и иконка в трее: передаёт дальше то, что запрашивает view-model.</summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly Forms.NotifyIcon _tray;
    private bool _exiting;

    public MainWindow(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;

        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Подключить / отключить", null, async (_, _) => await _vm.TrayToggleAsync());
        menu.Items.Add("Показать окно", null, (_, _) => ShowFromTray());
        menu.Items.Add("Выход", null, async (_, _) => await ExitAsync());
        _tray = new Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "RalmeBex · " + vm.StatusText,
            ContextMenuStrip = menu,
            Visible = true,
        };
        _tray.DoubleClick += (_, _) => ShowFromTray();

        // The tray tooltip is limited to 63 characters.
        vm.StateChangedForTray += () => Dispatcher.Invoke(() =>
        {
            var text = "RalmeBex · " + vm.StatusText;
            _tray.Text = text.Length > 63 ? text[..63] : text;
        });
        vm.ExitRequested += () => Dispatcher.Invoke(Quit);
        vm.PickAppFileRequested += PickAppFile;
    }

    private void PickAppFile()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Выберите приложение",
            Filter = "Программы (*.exe)|*.exe",
        };
        if (dlg.ShowDialog(this) == true) _vm.AddAppFromPath(dlg.FileName);
    }

    private void ShowFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_exiting) return;
        e.Cancel = true;
        if (_vm.CloseToTray) Hide();
        else _ = ExitAsync();
    }

    private async Task ExitAsync()
    {
        try { await _vm.ShutdownAsync(); }
        catch (Exception) { /* служба недоступна — выходим всё равно */ }
        Quit();
    }

    private void Quit()
    {
        _exiting = true;
        _tray.Dispose();
        Application.Current.Shutdown();
    }
}
