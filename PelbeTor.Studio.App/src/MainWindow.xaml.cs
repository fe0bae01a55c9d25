using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace PelbeTor.Studio.App;

/// <summary>
/// The main window: a view over StudioMainViewModel. The code-behind only turns clicks into
/// view-model calls; every rule stays in the view models.
/// </summary>
public partial class MainWindow : Window
{
    private readonly StudioMainViewModel viewModel;

    public MainWindow(IStudioBackend backend, string language)
    {
        InitializeComponent();
        viewModel = new StudioMainViewModel(backend) { Language = language };
        // The box is modal and shown synchronously, so the returned task is already complete. Only
        // Yes confirms.
        viewModel.ConfirmAsync = confirmation => Task.FromResult(
            MessageBox.Show(this, confirmation.Body, confirmation.Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes);
        DataContext = viewModel;
        Loaded += (_, _) => viewModel.RefreshCommand.Execute(null);
    }

    /// <summary>
    /// A sender whose DataContext is not a product view model throws InvalidCastException.
    /// </summary>
    private static StudioProductViewModel Product(object sender) => (StudioProductViewModel)((FrameworkElement)sender).DataContext;

    private void OnLanguage(object sender, RoutedEventArgs e) => viewModel.Language = (string)((FrameworkElement)sender).Tag;

    /// <summary>
    /// The Tag must spell a StudioFilter member exactly. Enum.Parse is case-sensitive here and
    /// throws otherwise.
    /// </summary>
    private void OnFilter(object sender, RoutedEventArgs e) => viewModel.Filter = Enum.Parse<StudioFilter>((string)((FrameworkElement)sender).Tag);

    /// <summary>
    /// The item order in SortBox must match the StudioSort values, because the selected index is
    /// cast directly.
    /// </summary>
    private void OnSort(object sender, SelectionChangedEventArgs e)
    {
        // The combo box raises this once while the XAML loads, before the view model exists.
        if (viewModel is not null) viewModel.Sort = (StudioSort)SortBox.SelectedIndex;
    }

    private async void OnImport(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = viewModel.ImportLabel, Filter = "*.json; *.msi|*.json;*.msi" };
        if (dialog.ShowDialog(this) == true) await viewModel.ImportCatalogAsync(dialog.FileName);
    }

    private async void OnPrimary(object sender, RoutedEventArgs e)
    {
        var product = Product(sender);
        await viewModel.RunProductAsync(product, product.PrimaryAction);
    }

    private async void OnOpen(object sender, RoutedEventArgs e) => await viewModel.RunProductAsync(Product(sender), StudioAction.Open);

    private async void OnUninstall(object sender, RoutedEventArgs e) => await viewModel.RunProductAsync(Product(sender), StudioAction.Uninstall);

    private void OnDetails(object sender, RoutedEventArgs e)
    {
        // UseShellExecute opens the URL with its default handler. A product without a URL does
        // nothing.
        if (Product(sender).Snapshot.DetailsUrl is { } url) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
}
