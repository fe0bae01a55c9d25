/*
 * Checks the product card's derived action, text, colours and progress, and how the main view
 * model reports bad imports and refused confirmations. Card builds a card from one fixed snapshot,
 * and the first two tests then change its state in sequence, so each assertion depends on the
 * calls before it. The third test uses a Harness without a trusted key to import files, then
 * trusts the feed and runs an install whose confirmation is declined.
 */
using PelbeTor.Studio.App;

namespace PelbeTor.Studio.Tests;

/// <summary>The product card's rules and the harmless mistakes the main view model reports.</summary>
public class ViewModelRulesTests
{
    /// <summary>
    /// The first version field is "1.0.0" only when canUpdate is set and null otherwise; the
    /// Spanish and English category names let SetLanguage switch the card's text.
    /// </summary>
    private static StudioProductViewModel Card(StudioProductState state, bool canInstall = false, bool canUpdate = false, bool canOpen = false) =>
        new(new StudioProductSnapshot("prime", "PelbeTor Prime", "Análisis", "Analysis", canUpdate ? "1.0.0" : null!, "1.1.0",
            1_500_000, null, state, canInstall, canUpdate, canOpen, false));

    [Fact]
    public void TheCardsPrimaryActionFollowsUpdateInstallOpenAndTheMutationPolicy()
    {
        var update = Card(StudioProductState.UpdateAvailable, canUpdate: true, canOpen: true);
        Assert.Equal((StudioAction.Update, "Actualizar", true), (update.PrimaryAction, update.PrimaryText, update.PrimaryEnabled));
        Assert.Equal(("ACTUALIZACIÓN DISPONIBLE", "#A46507"), (update.StateText, update.StateColor));
        // Turning the mutation policy off disables Update even though the snapshot allows it.
        update.SetCatalogMutationPolicy(false);
        Assert.False(update.PrimaryEnabled);

        var open = Card(StudioProductState.Installed, canOpen: true);
        // With the same policy off, Open stays enabled.
        open.SetCatalogMutationPolicy(false);
        Assert.Equal((StudioAction.Open, "Abrir", true), (open.PrimaryAction, open.PrimaryText, open.PrimaryEnabled));
        // Global busy disables both the primary action and CanOpen.
        open.SetGlobalBusy(true);
        Assert.False(open.PrimaryEnabled || open.CanOpen);

        var none = Card(StudioProductState.Blocked);
        Assert.Equal(("No disponible", false), (none.PrimaryText, none.PrimaryEnabled));
        Assert.Equal(("REVISIÓN NECESARIA", "#B23940"), (none.StateText, none.StateColor));
        none.SetLanguage("en");
        Assert.Equal("Unavailable", none.PrimaryText);
    }

    [Fact]
    public void TheCardsProgressClampsShowsBytesAndKeepsTheErrorAcrossLanguages()
    {
        var card = Card(StudioProductState.Available, canInstall: true);
        card.StartOperation();
        Assert.True(card.IsIndeterminate && card.ShowProgress);
        Assert.Equal("Preparando", card.ProgressLabel);

        // A percentage of 130 clamps to 100; 750,000 and 1,500,000 bytes show as 750,0 KB and 1,5
        // MB, with decimal commas and a divisor of 1000.
        card.Report(new(StudioOperationStage.Downloading, 130, 750_000, 1_500_000));
        Assert.Equal(100, card.Percentage);
        Assert.Equal("Descargando · 100 % · 750,0 KB / 1,5 MB", card.ProgressLabel);
        // A NaN percentage makes the bar indeterminate, and the message follows the stage label.
        card.Report(new(StudioOperationStage.Verifying, double.NaN, Message: "SHA256"));
        Assert.True(card.IsIndeterminate);
        Assert.Equal("Verificando el paquete · SHA256", card.ProgressLabel);
        // A Failed stage at -5 clamps to 0 and turns the colour red.
        card.Report(new(StudioOperationStage.Failed, -5));
        Assert.Equal((0, "#B23940"), (card.Percentage, card.ProgressColor));

        // The error text stays unchanged after switching to English; only the surrounding words
        // are translated.
        card.EndOperation("Disco lleno");
        card.SetLanguage("en");
        Assert.Equal("Not completed: Disco lleno · 0 %", card.ProgressLabel);
        Assert.Equal("#B23940", card.ProgressColor);
        // Starting again clears the error and restores the amber colour.
        card.StartOperation();
        Assert.Equal(("Preparing", "#B66A00"), (card.ProgressLabel, card.ProgressColor));
        card.EndOperation();
        Assert.Equal("Operation completed", card.ProgressLabel);
    }

    [Fact]
    public async Task MistakesWhenOpeningAFileAreShownAsStatusErrors()
    {
        // With no trusted key, the enveloped catalog is refused.
        using var h = new Harness(trusted: false);
        var catalogFile = Path.Combine(h.Root, "catalog.json");
        File.WriteAllBytes(catalogFile, h.Envelope(Harness.Catalog(20)));
        await h.ViewModel.ImportCatalogAsync(catalogFile);
        Assert.True(h.ViewModel.StatusError);
        Assert.Contains("Configure an independently trusted PUBLIC publisher key", h.ViewModel.Status);

        var msi = Path.Combine(h.Root, "Other.msi");
        // Text that matches no release makes this MSI fail, with a Spanish prefix and an English
        // reason.
        File.WriteAllText(msi, "ProductName=PelbeTor Prime\n");
        await h.ViewModel.ImportCatalogAsync(msi);
        Assert.True(h.ViewModel.StatusError);
        Assert.Equal("Catálogo no aceptado: This MSI does not match any bundled or authenticated catalog release.", h.ViewModel.Status);

        // A refused confirmation starts nothing.
        h.Trust(Harness.Feed);
        var prime = await h.Offered("prime");
        h.ViewModel.ConfirmAsync = _ => Task.FromResult(false);
        await h.ViewModel.RunProductAsync(prime, StudioAction.Install);
        // No journal files means the install never began.
        Assert.Empty(h.Journals("*.json"));
    }
}
