using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using ElreTro.Desktop.ViewModels;

using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
namespace ElreTro.Desktop.Views;

/// <summary>
/// Ansicht für den Einrichtungsassistenten.
/// </summary>
public partial class EinrichtungsAssistentAnsicht : UserControl
{
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal TextBlock AssistentUeberschrift;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal ItemsControl AssistentSchrittleiste;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal Grid SchrittWillkommen;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal RadioButton AssistentDesignHell;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal RadioButton AssistentDesignDunkel;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal RadioButton AssistentDesignWindows;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal StackPanel SchrittFirma;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal ComboBox AssistentRechtsform;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal TextBox AssistentFirmaName;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal TextBox AssistentStrasse;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal TextBox AssistentPlz;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal TextBox AssistentOrt;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal TextBox AssistentUStIdNr;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal TextBox AssistentSteuernummer;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal TextBlock AssistentSteuerKennungHinweis;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal TextBox AssistentRegisternummer;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal TextBox AssistentIban;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal TextBox AssistentAnsprechpartner;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal TextBox AssistentEmail;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal TextBox AssistentTelefon;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal TextBlock AssistentNameHinweis;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal TextBlock AssistentRegisterGerichtHinweis;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal StackPanel SchrittDrucker;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal TextBox AssistentDruckerName;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal RadioButton AssistentFormatZugferd;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal RadioButton AssistentFormatXRechnung;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal TextBox AssistentOrdner;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal TextBlock AssistentOrdnerBeispiel;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal TextBlock AssistentOrdnerLage;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal StackPanel SchrittRechnung;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal BezahlCodeKachelnAnsicht AssistentBezahlCodeKacheln;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal ToggleSwitch AssistentBezahlCode;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal TextBlock AssistentBriefpapierDatei;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal CheckBox AssistentWawiGrafiken;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal ToggleSwitch AssistentBriefpapier;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal StackPanel SchrittDanach;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal RadioButton AssistentMailOutlook;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal RadioButton AssistentMailStandard;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal ToggleSwitch AssistentMail;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal TextBox AssistentArchivOrdner;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal TextBlock AssistentArchivLage;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal ToggleSwitch AssistentArchiv;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal ToggleSwitch AssistentKunden;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal StackPanel SchrittTestdruck;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal StackPanel AssistentWindowsHinweis;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal StackPanel AssistentGutZuWissen;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal TextBlock AssistentGutZuWissenTitel;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal TextBlock AssistentMeldung;

    public EinrichtungsAssistentAnsicht()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Öffnet den nativen Dateidialog zur Auswahl des Rechnungsordners.
    /// </summary>
    private void Ordner_Click(object? sender, RoutedEventArgs e)
    {
        Sicher.Lauf(async () =>
        {
            if (DataContext is not EinrichtungsAssistentViewModel vm)
                return;
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel is null)
                return;
            var ordner = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Rechnungsordner wählen",
                AllowMultiple = false,
            });
            var pfad = ordner is { Count: > 0 } ? ordner[0]?.TryGetLocalPath() : null;
            if (!string.IsNullOrWhiteSpace(pfad))
            {
                vm.SetzeRechnungsordner(pfad);
            }
        }, "Rechnungsordner wählen");
    }

    /// <summary>
    /// Öffnet den nativen Dateidialog zur Auswahl des Archivordners.
    /// </summary>
    private void ArchivOrdner_Click(object? sender, RoutedEventArgs e)
    {
        Sicher.Lauf(async () =>
        {
            if (DataContext is not EinrichtungsAssistentViewModel vm)
                return;
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel is null)
                return;
            var ordner = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Archivordner wählen",
                AllowMultiple = false,
            });
            var pfad = ordner is { Count: > 0 } ? ordner[0]?.TryGetLocalPath() : null;
            if (!string.IsNullOrWhiteSpace(pfad))
            {
                vm.SetzeArchivordner(pfad);
            }
        }, "Archivordner wählen");
    }

    /// <summary>
    /// Öffnet den nativen Dateidialog zur Auswahl einer Briefpapier-PDF.
    /// </summary>
    private void Briefpapier_Click(object? sender, RoutedEventArgs e)
    {
        Sicher.Lauf(async () =>
        {
            if (DataContext is not EinrichtungsAssistentViewModel vm)
                return;
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel is null)
                return;
            var dateien = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Briefpapier-PDF wählen",
                AllowMultiple = false,
                FileTypeFilter = DateiFilter.NurPdf,
            });
            var pfad = dateien is { Count: > 0 } ? dateien[0]?.TryGetLocalPath() : null;
            if (!string.IsNullOrWhiteSpace(pfad))
            {
                vm.SetzeBriefpapier(pfad);
            }
        }, "Briefpapier wählen");
    }

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
        
        var nameScope = this.FindNameScope();
        AssistentUeberschrift = nameScope?.Find<TextBlock>("AssistentUeberschrift");
        AssistentSpaeter = nameScope?.Find<Button>("AssistentSpaeter");
        AssistentSchrittleiste = nameScope?.Find<ItemsControl>("AssistentSchrittleiste");
        SchrittWillkommen = nameScope?.Find<Grid>("SchrittWillkommen");
        AssistentDesignHell = nameScope?.Find<RadioButton>("AssistentDesignHell");
        AssistentDesignDunkel = nameScope?.Find<RadioButton>("AssistentDesignDunkel");
        AssistentDesignWindows = nameScope?.Find<RadioButton>("AssistentDesignWindows");
        AssistentImportieren = nameScope?.Find<Button>("AssistentImportieren");
        SchrittFirma = nameScope?.Find<StackPanel>("SchrittFirma");
        AssistentRechtsform = nameScope?.Find<ComboBox>("AssistentRechtsform");
        AssistentFirmaName = nameScope?.Find<TextBox>("AssistentFirmaName");
        AssistentStrasse = nameScope?.Find<TextBox>("AssistentStrasse");
        AssistentPlz = nameScope?.Find<TextBox>("AssistentPlz");
        AssistentOrt = nameScope?.Find<TextBox>("AssistentOrt");
        AssistentUStIdNr = nameScope?.Find<TextBox>("AssistentUStIdNr");
        AssistentSteuernummer = nameScope?.Find<TextBox>("AssistentSteuernummer");
        AssistentSteuerKennungHinweis = nameScope?.Find<TextBlock>("AssistentSteuerKennungHinweis");
        AssistentRegisternummer = nameScope?.Find<TextBox>("AssistentRegisternummer");
        AssistentIban = nameScope?.Find<TextBox>("AssistentIban");
        AssistentAnsprechpartner = nameScope?.Find<TextBox>("AssistentAnsprechpartner");
        AssistentEmail = nameScope?.Find<TextBox>("AssistentEmail");
        AssistentTelefon = nameScope?.Find<TextBox>("AssistentTelefon");
        AssistentNameHinweis = nameScope?.Find<TextBlock>("AssistentNameHinweis");
        AssistentRegisterGerichtHinweis = nameScope?.Find<TextBlock>("AssistentRegisterGerichtHinweis");
        SchrittDrucker = nameScope?.Find<StackPanel>("SchrittDrucker");
        AssistentDruckerName = nameScope?.Find<TextBox>("AssistentDruckerName");
        AssistentFormatZugferd = nameScope?.Find<RadioButton>("AssistentFormatZugferd");
        AssistentFormatXRechnung = nameScope?.Find<RadioButton>("AssistentFormatXRechnung");
        AssistentOrdner = nameScope?.Find<TextBox>("AssistentOrdner");
        AssistentOrdnerBeispiel = nameScope?.Find<TextBlock>("AssistentOrdnerBeispiel");
        AssistentOrdnerLage = nameScope?.Find<TextBlock>("AssistentOrdnerLage");
        SchrittRechnung = nameScope?.Find<StackPanel>("SchrittRechnung");
        AssistentBezahlCodeKacheln = nameScope?.Find<BezahlCodeKachelnAnsicht>("AssistentBezahlCodeKacheln");
        AssistentBezahlCode = nameScope?.Find<ToggleSwitch>("AssistentBezahlCode");
        AssistentBriefpapierWaehlen = nameScope?.Find<Button>("AssistentBriefpapierWaehlen");
        AssistentBriefpapierDatei = nameScope?.Find<TextBlock>("AssistentBriefpapierDatei");
        AssistentWawiGrafiken = nameScope?.Find<CheckBox>("AssistentWawiGrafiken");
        AssistentBriefpapier = nameScope?.Find<ToggleSwitch>("AssistentBriefpapier");
        SchrittDanach = nameScope?.Find<StackPanel>("SchrittDanach");
        AssistentMailOutlook = nameScope?.Find<RadioButton>("AssistentMailOutlook");
        AssistentMailStandard = nameScope?.Find<RadioButton>("AssistentMailStandard");
        AssistentMail = nameScope?.Find<ToggleSwitch>("AssistentMail");
        AssistentArchivOrdner = nameScope?.Find<TextBox>("AssistentArchivOrdner");
        AssistentArchivLage = nameScope?.Find<TextBlock>("AssistentArchivLage");
        AssistentArchiv = nameScope?.Find<ToggleSwitch>("AssistentArchiv");
        AssistentKunden = nameScope?.Find<ToggleSwitch>("AssistentKunden");
        SchrittTestdruck = nameScope?.Find<StackPanel>("SchrittTestdruck");
        AssistentWindowsHinweis = nameScope?.Find<StackPanel>("AssistentWindowsHinweis");
        AssistentGutZuWissen = nameScope?.Find<StackPanel>("AssistentGutZuWissen");
        AssistentGutZuWissenTitel = nameScope?.Find<TextBlock>("AssistentGutZuWissenTitel");
        AssistentMeldung = nameScope?.Find<TextBlock>("AssistentMeldung");
        AssistentZurueck = nameScope?.Find<Button>("AssistentZurueck");
        AssistentWeiter = nameScope?.Find<Button>("AssistentWeiter");
        AssistentOrdnerOeffnen = nameScope?.Find<Button>("AssistentOrdnerOeffnen");
        AssistentFertig = nameScope?.Find<Button>("AssistentFertig");
    }
}
