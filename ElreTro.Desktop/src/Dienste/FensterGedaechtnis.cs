using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Platform;
using ElreTro.Core;

namespace ElreTro.Desktop.Dienste;

/// <summary>
///     Merkt sich, wo ein Arbeitsfenster stand und wie groß es war – und stellt beides beim nächsten Öffnen wieder her.
/// </summary>
/// <remarks>
///     Die Maße: <see cref="Window.FrameSize" /> ist die äußere Hülle, <see cref="TopLevel.ClientSize" /> der innere
///     Platz. Der Unterschied ist Rahmen und Titelleiste – aus der Differenz gehen Inhaltsmaße zu Fenstermaßen über,
///     entlang der tatsächlichen Bildschirmskalierung des Fensters.
/// </remarks>
public static class FensterGedaechtnis
{
    /// <summary>Breite des Streifens, der von der gemerkten Stelle auf einem Bildschirm liegen muss.</summary>
    private const int Mindestsichtbar = 80;

    /// <summary>
    ///     Anteil des Platzes, den ein Fenster auf dem Bildschirm höchstens einnimmt, wenn es einzupassen ist –
    ///     schwebende Randstreifen, das Fenster nimmt den Bildschirm nicht in Besitz.
    /// </summary>
    internal const double Schwebeanteil = 0.8;

    public static void Verbinde(Arbeitsumgebung umgebung, Window fenster, string schluessel)
    {
        // The saved place is captured by MerkeNormal and the Closing handler below, so it must
        // stay a mutable local rather than be re-read.
        var normal = OberflaechenEinstellungen.Lade(umgebung).Fenster.GetValueOrDefault(schluessel);
        // A place off every current screen is dropped and the window opens where its own startup
        // location puts it.
        if (normal is not null && AufEinemBildschirm(fenster, normal))
        {
            // Die Fensterlage wird *vor* dem Zeichnen gesetzt (WindowStartupLocation=Manual) – wer es erst beim
            // Opened verschiebt, sieht deutlich den Sprung vom Ausgangsbildschirm.
            fenster.WindowStartupLocation = WindowStartupLocation.Manual;
            fenster.Position = new PixelPoint(normal.X, normal.Y);
            // Zero or negative sizes from an empty or damaged entry leave the designed size
            // untouched; the minimum sizes still win over a smaller saved value.
            if (normal.Breite > 0 && normal.Hoehe > 0)
            {
                fenster.Width = Math.Max(normal.Breite, fenster.MinWidth);
                fenster.Height = Math.Max(normal.Hoehe, fenster.MinHeight);
            }

            // Der Maximier-Zustand wird erst beim Öffnen gesetzt, damit die Normalmaße erhalten bleiben.
            if (Enum.TryParse(normal.Zustand, out WindowState zustand) &&
                zustand is WindowState.Maximized or WindowState.FullScreen)
            {
                // Setting the state before opening would lose the normal bounds restored above.
                fenster.Opened += (_, _) => fenster.WindowState = zustand;
            }
        }

        // Runs even without a saved place, so a fresh window is also fitted to its screen.
        PasseAnArbeitsbereichAn(fenster);

        fenster.PositionChanged += (_, _) => MerkeNormal();
        fenster.Resized += (_, _) => MerkeNormal();
        fenster.PropertyChanged += (_, e) =>
        {
            // Width and Height set in code do not always raise Resized, so those property changes
            // are tracked as well.
            if (e.Property == Layoutable.WidthProperty || e.Property == Layoutable.HeightProperty)
            {
                MerkeNormal();
            }
        };
        // Beim Schließen die zuletzt gemerkte Normallage samt Zustand in die Einstellungen schreiben.
        fenster.Closing += (_, _) =>
        {
            MerkeNormal();
            // Null here means the window never reached a visible normal state and no saved place
            // existed, so nothing is written.
            if (normal is not null)
            {
                // Reloads the file so settings written elsewhere since opening are kept; only this
                // window's key is replaced.
                var einst = OberflaechenEinstellungen.Lade(umgebung);
                // Der Maximier-Zustand wandert mit.
                var zustand = fenster.WindowState is WindowState.Maximized or WindowState.FullScreen
                    ? fenster.WindowState
                    : WindowState.Normal;
                einst.Fenster[schluessel] = new FensterPlatz
                {
                    X = normal.X, Y = normal.Y, Breite = normal.Breite, Hoehe = normal.Hoehe, Zustand = zustand.ToString()
                };
                einst.Speichere(umgebung);
            }
        };

        void MerkeNormal()
        {
            // Only a visible normal window records its place, so the bounds from before maximizing
            // survive until closing.
            if (fenster.WindowState == WindowState.Normal && fenster.IsVisible)
            {
                normal = new FensterPlatz
                {
                    X = fenster.Position.X,
                    Y = fenster.Position.Y,
                    Breite = fenster.Width > 0 ? fenster.Width : fenster.ClientSize.Width,
                    Hoehe = fenster.Height > 0 ? fenster.Height : fenster.ClientSize.Height
                };
            }
        }
    }

    /// <summary>
    ///     Richtet das Fenster auf den Arbeitsbereich des Bildschirms ein, auf dem es landet – beim Öffnen, bei einem
    ///     Wechsel der Skalierung und wenn sich die Bildschirme ändern.
    /// </summary>
    public static void PasseAnArbeitsbereichAn(Window fenster)
    {
        // Captured before the first fitting, which may lower the minimums; later fittings can
        // raise them again when a larger screen appears.
        var mindestBreite = fenster.MinWidth;
        var mindestHoehe = fenster.MinHeight;
        // Die ursprünglichen Mindestmaße einmal festhalten – Einpassen setzt sie am Fenster herab.
        void Pruefen() => Einpassen(fenster, mindestBreite, mindestHoehe);

        void BildschirmeGeaendert(object? _, EventArgs __) => Pruefen();
        fenster.Opened += (_, _) => Pruefen();

        fenster.ScalingChanged += BildschirmeGeaendert;
        var screens = fenster.Screens;
        if (screens is not null)
        {
            // The screens object is kept in a local so the same instance is unsubscribed on close.
            screens.Changed += BildschirmeGeaendert;
        }

        fenster.Closed += (_, _) =>
        {
            fenster.ScalingChanged -= BildschirmeGeaendert;
            if (screens is not null)
            {
                screens.Changed -= BildschirmeGeaendert;
            }
        };

        // Also runs once before opening, when the window is not yet visible, so only the size is
        // fitted at that point.
        Pruefen();
    }

    private static void Einpassen(Window fenster, double mindestBreite, double mindestHoehe)
    {
        // Ohne Bildschirm nichts zu tun.
        var screen = fenster.Screens?.ScreenFromWindow(fenster) ?? fenster.Screens?.Primary;
        if (screen is null)
        {
            return;
        }

        // A missing or zero scaling counts as 1 so the division below stays finite.
        var skalierung = screen.Scaling > 0 ? screen.Scaling : 1;
        var arbeit = screen.WorkingArea; // physische Pixel
        // Rahmen und Titelleiste: Unterschied zwischen äußerer Hülle und innerem Platz.
        var frame = fenster.FrameSize ?? new Size(0, 0);
        var raender = new Size(Math.Max(0, frame.Width - fenster.ClientSize.Width),
            Math.Max(0, frame.Height - fenster.ClientSize.Height));
        // Example: a 1920-pixel working area at 1.5 scaling with 16 units of border gives
        // floor(1280 - 16) = 1264; the result is never below 1.
        var maxiBreite = Math.Max(1, Math.Floor(arbeit.Width / skalierung - raender.Width)); // geräteunabhängig
        var maxiHoehe = Math.Max(1, Math.Floor(arbeit.Height / skalierung - raender.Height));

        // Ein maximiertes, minimiertes oder Vollbild-Fenster bleibt unangetastet.
        if (fenster.WindowState != WindowState.Normal)
        {
            return;
        }

        // Zuerst die Untergrenze, höchstens Vollfläche abzüglich des Fensterrands; ist das Fenster zu groß, wird es
        // auf den Schwebeanteil verkleinert.
        fenster.MinWidth = Math.Min(mindestBreite, maxiBreite);
        fenster.MinHeight = Math.Min(mindestHoehe, maxiHoehe);
        // Example: with maxiBreite 1264 a wider window shrinks to floor(1264 * 0.8) = 1011, unless
        // the original minimum (capped at 1264) is larger.
        if (fenster.Width > maxiBreite)
        {
            fenster.Width = Math.Max(Math.Min(mindestBreite, maxiBreite), Math.Floor(maxiBreite * Schwebeanteil));
        }

        if (fenster.Height > maxiHoehe)
        {
            fenster.Height = Math.Max(Math.Min(mindestHoehe, maxiHoehe), Math.Floor(maxiHoehe * Schwebeanteil));
        }

        // Die Position erst bei sichtbarem Fenster in den Arbeitsbereich holen – vorher fehlen die echten Maße.
        if (!fenster.IsVisible)
        {
            return;
        }

        // Back to physical pixels, rounded up so the clamp below never leaves a partial pixel
        // outside the area.
        var groesse = new PixelSize((int)Math.Ceiling((fenster.ClientSize.Width + raender.Width) * skalierung),
            (int)Math.Ceiling((fenster.ClientSize.Height + raender.Height) * skalierung));
        var position = InArbeitsbereich(arbeit, fenster.Position, groesse);
        if (position != fenster.Position)
        {
            fenster.Position = position;
        }
    }

    /// <summary>
    ///     Schiebt die Position so weit, dass ein Fenster der angegebenen Größe im Arbeitsbereich liegt – passt es nicht
    ///     ganz hinein, bleibt die linke obere Ecke sichtbar.
    /// </summary>
    public static PixelPoint InArbeitsbereich(PixelRect arbeit, PixelPoint position, PixelSize groesse) => new(
        Math.Clamp(position.X, arbeit.X, Math.Max(arbeit.X, arbeit.Right - groesse.Width)),
        Math.Clamp(position.Y, arbeit.Y, Math.Max(arbeit.Y, arbeit.Bottom - groesse.Height)));

    /// <summary>
    ///     Liegt die gemerkte Stelle noch auf einem der aktuellen Bildschirme? Ist ein Bildschirm entfernt worden,
    ///     käme das Fenster sonst außerhalb des Bildes hoch.
    /// </summary>
    private static bool AufEinemBildschirm(Window fenster, FensterPlatz platz)
    {
        var alle = fenster.Screens?.All;
        if (alle is null or { Count: 0 })
        {
            return true; // ohne Bildschirme kein Urteil – so bleibt es beim alten Verhalten
        }

        // Ein Streifen oben links am Rahmen: liegt wenigstens die Hälfte davon im Arbeitsbereich eines Bildschirms,
        // zählt die Stelle als sichtbar.
        var oben = new PixelRect(platz.X, platz.Y, Mindestsichtbar, 40);
        // The strip is 80 by 40; at least 40 pixels of its width must overlap one working area.
        return alle.Any(b => b.WorkingArea.Intersect(oben).Width >= 40);
    }
}
