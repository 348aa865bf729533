using System;
using System.IO;
using ElreTro.Desktop.ViewModels;

namespace ElreTro.Desktop.Dienste;

/// <summary>Öffnet das mitgelieferte Benutzerhandbuch im Standard-Programm.</summary>
public static class HandbuchOeffner
{
    /// <summary>Antwort, wenn es in der Installation nichts zu öffnen gibt.</summary>
    public const string FehltText =
        "Das Benutzerhandbuch ist in dieser Installation nicht enthalten. Es wird mit dem Setup installiert.";

    /// <summary>Wo das Setup das Handbuch hinlegt (Handbuch\Benutzerhandbuch.pdf neben dem Programm).</summary>
    public static string StandardPfad() => Path.Combine(AppContext.BaseDirectory, "Handbuch", "Benutzerhandbuch.pdf");

    /// <summary>
    ///     Öffnet das Handbuch – oder bei fehlender Datei einen freundlichen Hinweis statt eines Fehlerdialogs.
    ///     Pfad, Öffnen und Hinweis werden hereingereicht; ohne eigenen Pfad dient <see cref="StandardPfad" />.
    /// </summary>
    public static void Oeffne(Func<string> pfad, Action<string> oeffneDatei, Action<string> fehlt)
    {
        // The path is resolved on every call, so a manual installed later is found without a
        // restart.
        string datei = pfad();
        if (File.Exists(datei))
        {
            oeffneDatei(datei);
            return;
        }

        // A missing file goes only to the callback; no exception reaches the caller.
        fehlt(FehltText);
    }

    /// <summary>Öffnet die Datei so, wie es auch die Belegliste tut.</summary>
    public static void OeffneMitWindows(string datei)
    {
        BelegeViewModel.OeffneMitWindows(datei);
    }
}
