using System;
using System.Threading.Tasks;

namespace ElreTro.Desktop.ViewModels;

/// <summary>
/// Die Leiste in der Eingabe-Prüfung: angezeigt, solange Änderungen nicht gespeichert sind.
/// Der Hintergrunddienst verwendet erst die gespeicherten Angaben.
/// „Speichern“ speichert, „Verwerfen“ verwirft die offenen Änderungen. Vorher fragt jedes
/// Wegspringen: es ist nichts gespeichert – speichern oder verwerfen.
/// </summary>
public sealed class AenderungsLeiste : ViewModelBasis
{
    /// <summary>
    /// Shown whenever changes are open and no error or question is pending; Text falls back to it.
    /// </summary>
    public const string StandardText = "Nicht gespeichert – der Hintergrunddienst verwendet erst "
        + "die gespeicherten Angaben.";

    private readonly Func<Task> _speichern;
    private readonly Action _verwerfen;
    private bool _hatAenderungen;
    private string _frage;
    private Action _weiter;
    private string _fehler = string.Empty;

    public AenderungsLeiste(Func<Task> speichern, Action verwerfen)
    {
        _speichern = speichern;
        _verwerfen = verwerfen;
        // A failed save only sets Fehler; the bar stays open and the pending jump is not carried
        // out.
        SpeichernBefehl = new AsyncBefehl(SpeichernAsync, null,
            (Exception e) => Fehler = FehlerText.Meldung("Das Speichern", e));
        VerwerfenBefehl = new Befehl(Verwerfen, null);
        // Cancelling clears both the question and the pending continuation, so a later save does
        // not jump.
        AbbrechenBefehl = new Befehl(() => SetzeFrage(null, null), null);
    }

    public AsyncBefehl SpeichernBefehl { get; }
    public Befehl VerwerfenBefehl { get; }
    public Befehl AbbrechenBefehl { get; }

    public bool HatAenderungen
    {
        get => _hatAenderungen;
        set
        {
            if (!Setze(ref _hatAenderungen, value))
                return;
            // Once nothing is open, a pending question or error has no meaning, so both are reset
            // here.
            if (!value)
            {
                SetzeFrage(null, null);
                Fehler = string.Empty;
            }
            Melde(nameof(Sichtbar));
        }
    }

    /// <summary>Die Leiste erscheint nur, solange im Beleg noch etwas offen ist.</summary>
    public bool Sichtbar => _hatAenderungen;

    /// <summary>Die Leiste fragt gerade, was mit den Änderungen geschehen soll.</summary>
    public bool IstFrage => _frage != null;

    public string Text
    {
        get
        {
            // An error outranks the question and the standard text until it is cleared.
            if (_fehler.Length > 0)
                return _fehler;
            return _frage == null
                ? StandardText
                : "Änderungen speichern, bevor Sie " + _frage + "?";
        }
    }

    public string Fehler
    {
        get => _fehler;
        private set { if (Setze(ref _fehler, value)) Melde(nameof(Text)); }
    }

    /// <summary>Fragt, bevor die Änderungen verlassen werden; gibt true, sobald gegangen werden darf.</summary>
    public bool Darf(string wohin, Action weiter)
    {
        // With nothing open the caller may leave at once and weiter is never stored.
        if (!_hatAenderungen)
            return true;
        SetzeFrage(wohin, weiter);
        return false;
    }

    private void SetzeFrage(string frage, Action weiter)
    {
        // The continuation is always replaced, even when the question text is unchanged, so the
        // latest request wins.
        _weiter = weiter;
        if (_frage == frage)
            return;
        _frage = frage;
        Melde(nameof(IstFrage));
        Melde(nameof(Text));
    }

    private async Task SpeichernAsync()
    {
        Fehler = string.Empty;
        // Captured before awaiting, because the save may clear changes and with them the question
        // and continuation.
        var weiter = _weiter;
        await _speichern();
        // Hat es geklappt, sind keine Änderungen mehr offen – dann geschieht der eigentliche Sprung.
        if (!_hatAenderungen)
            weiter?.Invoke();
    }

    private void Verwerfen()
    {
        // Captured first: setting HatAenderungen to false below resets _weiter through SetzeFrage.
        var weiter = _weiter;
        _verwerfen();
        HatAenderungen = false;
        weiter?.Invoke();
    }
}
