using System;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using ElreTro.Core;

namespace ElreTro.Pipeline;

/// <summary>
/// Die Halt-Art wird in JSON als begriffsnaher Text gespeichert (z. B. „Unbekannt“).
/// Das schützt gespeicherte Daten vor Umordnungen der Aufzählung.
/// Unbekannte Werte – etwa aus einer neueren Programmversion – werden als <see cref="HaltArt.Unbekannt"/> gelesen.
/// </summary>
internal sealed class HaltArtJson : JsonConverter<HaltArt>
{
    public override HaltArt Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType == JsonTokenType.String
            && Enum.TryParse<HaltArt>(reader.GetString(), out var wert)
            && Enum.IsDefined(wert)
            ? wert
            : HaltArt.Unbekannt;

    public override void Write(Utf8JsonWriter writer, HaltArt value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString());
}

/// <summary>Wie <see cref="HaltArtJson"/>, jedoch optional: null bleibt null, sonst ggf. <see cref="HaltArt.Unbekannt"/>.</summary>
internal sealed class HaltArtOptionalJson : JsonConverter<HaltArt?>
{
    private static readonly HaltArtJson Art = new();

    public override HaltArt? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.TokenType == JsonTokenType.Null ? null : Art.Read(ref reader, typeof(HaltArt), options);

    public override void Write(Utf8JsonWriter writer, HaltArt? value, JsonSerializerOptions options)
    {
        if (value is { } wert) Art.Write(writer, wert, options);
        else writer.WriteNullValue();
    }
}

/// <summary>
/// Öffnet das Mail-Fenster ohne die Oberfläche zu blockieren: Die Übergabe an das Mailprogramm geschieht
/// in einem eigenen Thread, das Ergebnis geht an denselben Melde-Kanal wie die übrigen Hintergrundmeldungen.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class HintergrundMailVersender : IMailVersender
{
    private readonly bool _ueberOutlook;

    public HintergrundMailVersender(bool ueberOutlook = false) : base() => _ueberOutlook = ueberOutlook;

    /// <summary>Wird gemeldet, wenn das Mailprogramm nicht geöffnet werden konnte.</summary>
    public static event Action<string>? Fehlgeschlagen;

    public void OeffneMail(MailEntwurf entwurf)
    {
        // The thread is a background thread, so closing the program never waits on an unanswered
        // mail program; the caller returns at once and hears of failure only via Fehlgeschlagen.
        var thread = new Thread(() =>
        {
            try
            {
                new StandardMailVersender(_ueberOutlook).OeffneMail(entwurf);
            }
            catch (Exception ex)
            {
                // Only the first attachment is named, taken as the invoice file; with none the
                // message points to the invoice folder.
                var anhang = entwurf.Anhaenge.Count > 0
                    ? "Die E-Rechnung ist erstellt und liegt unter „" + entwurf.Anhaenge[0] + "“."
                    : "Die E-Rechnung ist erstellt und liegt im Rechnungsordner.";
                // Under elevated rights the real exception message tends to mislead, so the user
                // gets the hint to start normally instead of ex.Message.
                var meldung = StandardMailVersender.LaeuftAlsAdministrator()
                    ? "Mail-Fenster konnte nicht geöffnet werden: Das Programm läuft mit Administratorrechten, das Mailprogramm nicht – Windows verhindert die Übergabe. Bitte die Oberfläche normal (nicht „Als Administrator“) starten. " + anhang
                    : "Mail-Fenster konnte nicht geöffnet werden (" + ex.Message + "). " + anhang;
                // The log keeps the exception type name, which the user message leaves out.
                Protokoll.Fehler(meldung + " [" + ex.GetType().Name + "]");
                Fehlgeschlagen?.Invoke(meldung);
            }
        })
        { IsBackground = true, Name = "Mail-Fenster" };
        // Runs the handover on an STA thread, since COM-based mail handovers need a
        // single-threaded apartment; the state must be set before Start or it throws.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }
}
