/*
 * Starts the WPF app by choosing the UI language from the command line and opening the main window
 * on a backend built from the same arguments. If any step fails, it shows a bilingual error and
 * exits with code 1.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace PelbeTor.Studio.App;

public partial class StudioApplication : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try
        {
            // English is chosen by "--en" or "--lang=en" in any case, or by "--lang" followed by
            // exactly "en"; everything else gives Spanish.
            int index = Array.IndexOf(e.Args, "--lang");
            string language = e.Args.Contains("--en", StringComparer.OrdinalIgnoreCase)
                || e.Args.Contains("--lang=en", StringComparer.OrdinalIgnoreCase)
                || index >= 0 && index + 1 < e.Args.Length && e.Args[index + 1] == "en" ? "en" : "es";
            var window = new MainWindow(StudioBackendFactory.Create(e.Args), language);
            MainWindow = window;
            window.Show();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "PelbeTor Studio no ha podido iniciar su gestor de aplicaciones.\n\n" + ex.Message + "\n\nNo se ha instalado ni modificado ninguna aplicación desde esta ventana.\n\nPelbeTor Studio could not start its application manager.",
                "PelbeTor Studio",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // The error dialog is modal, so the exit code 1 is set only after the user closes it.
            Shutdown(1);
        }
    }
}
