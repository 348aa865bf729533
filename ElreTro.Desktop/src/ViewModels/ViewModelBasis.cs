/*
 * Base building blocks for the view models: property-change notification, per-field validation
 * messages, and three ICommand wrappers around delegates. PruefendesViewModel keeps one message
 * per field and raises ErrorsChanged only when a field's message appears, changes or is cleared.
 * None of the commands raises CanExecuteChanged by itself; the owner must call MeldeAenderung
 * whenever the condition behind erlaubt may have changed.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ElreTro.Core;

namespace ElreTro.Desktop.ViewModels;

/// <summary>Minimaler INotifyPropertyChanged-Unterbau für die ViewModels.</summary>
public abstract class ViewModelBasis : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Setzt den Wert und meldet die Änderung nur bei echter Differenz.</summary>
    protected bool Setze<T>(ref T feld, T wert, [CallerMemberName] string? name = null)
    {
        // Uses the type's default equality; an equal value leaves the field alone, sends no
        // notification and returns false.
        if (EqualityComparer<T>.Default.Equals(feld, wert)) return false;
        feld = wert;
        Melde(name);
        return true;
    }

    /// <summary>
    /// Called from a setter, CallerMemberName supplies the property name; other callers pass the
    /// name of the property to refresh.
    /// </summary>
    protected void Melde([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// ViewModels mit Eingabeprüfung (INotifyDataErrorInfo); die Prüfregeln liefert
/// <c>DruckEingaben</c>, die Meldungen hält dieses ViewModel.
/// </summary>
public abstract class PruefendesViewModel : ViewModelBasis, INotifyDataErrorInfo
{
    /// <summary>
    /// Field name mapped to its message; only non-null messages are stored by the shown code.
    /// </summary>
    private readonly Dictionary<string, string?> _fehler = new();

    public bool HasErrors => _fehler.Count > 0;

    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

    /// <summary>
    /// A null property name yields an empty sequence rather than all errors.
    /// </summary>
    public System.Collections.IEnumerable GetErrors(string? propertyName)
        => propertyName is not null && _fehler.TryGetValue(propertyName, out var f) && f is not null
            ? new[] { f }
            : Array.Empty<string>();

    public string FehlerVon(string feld) => _fehler.TryGetValue(feld, out var f) ? f ?? string.Empty : string.Empty;

    /// <summary>Prüft einen Wert nach der Regel <paramref name="regel"/> und meldet geänderte Fehler.</summary>
    protected void PruefeFormat(string regel, string? wert, [CallerMemberName] string? feld = null)
    {
        // Null only if a caller explicitly passes null instead of relying on CallerMemberName.
        if (feld is null) return;
        var meldung = Betrieb.DruckEingaben.PruefeWert(regel, wert ?? string.Empty);
        // When valid, Remove is true only if an error existed, so clearing notifies once; when
        // invalid, it notifies for a new or changed message, and repeating the same message sends
        // nothing.
        if (meldung is null
                ? _fehler.Remove(feld)
                : (!_fehler.TryGetValue(feld, out var bisher) || bisher != meldung))
        {
            if (meldung is not null) _fehler[feld] = meldung;
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(feld));
        }
    }

}

/// <summary>
/// Schlichter Befehl: führt eine Aktion aus, optional nur wenn <c>erlaubt</c> true ausgibt.
/// </summary>
public sealed class Befehl : System.Windows.Input.ICommand
{
    private readonly Action _aktion;
    private readonly Func<bool>? _erlaubt;

    public Befehl(Action aktion, Func<bool>? erlaubt = null)
    {
        _aktion = aktion;
        _erlaubt = erlaubt;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// Without a predicate the command can always run.
    /// </summary>
    public bool CanExecute(object? parameter) => _erlaubt?.Invoke() ?? true;

    public void Execute(object? parameter) => _aktion();

    public void MeldeAenderung() => CanExecuteChanged?.Invoke(this, System.EventArgs.Empty);
}

/// <summary>Asynchroner Befehl: fängt Ausnahmen ab, damit „async void“ keine unbeobachtete
/// Ausnahme auslöst, protokolliert sie und reicht sie an den Fehler-Rückruf weiter.</summary>
public sealed class AsyncBefehl : System.Windows.Input.ICommand
{
    private readonly Func<Task> _aktion;
    private readonly Func<bool>? _erlaubt;
    private readonly Action<Exception>? _fehler;

    public AsyncBefehl(Func<Task> aktion, Func<bool>? erlaubt = null, Action<Exception>? fehler = null)
    {
        _aktion = aktion;
        _erlaubt = erlaubt;
        _fehler = fehler;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _erlaubt?.Invoke() ?? true;

    /// <summary>
    /// ICommand requires a void Execute, so the whole await is wrapped; no exception escapes to the
    /// caller's synchronisation context.
    /// </summary>
    public async void Execute(object? parameter)
    {
        try
        {
            await _aktion();
        }
        catch (Exception ex)
        {
            Protokoll.Fehler("Befehl fehlgeschlagen: " + ex);
            try
            {
                // Caught separately so a failing callback is still logged and cannot escape this
                // method.
                _fehler?.Invoke(ex);
            }
            catch (Exception ex2)
            {
                Protokoll.Fehler("Fehlermeldung des Befehls fehlgeschlagen: " + ex2.Message);
            }
        }
    }

    public void MeldeAenderung() => CanExecuteChanged?.Invoke(this, System.EventArgs.Empty);
}

/// <summary>
/// <see cref="Befehl"/> mit typisiertem Parameter; ein unpassender Parameter wird zum Standardwert.
/// </summary>
public sealed class Befehl<T> : System.Windows.Input.ICommand
{
    private readonly Action<T> _aktion;
    private readonly Func<bool>? _erlaubt;

    public Befehl(Action<T> aktion, Func<bool>? erlaubt = null)
    {
        _aktion = aktion;
        _erlaubt = erlaubt;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _erlaubt?.Invoke() ?? true;

    /// <summary>
    /// A parameter that is not a T, null included, becomes default(T): a Befehl&lt;int&gt; given
    /// the string "5" receives 0.
    /// </summary>
    public void Execute(object? parameter) => _aktion(parameter is T wert ? wert : default!);

    public void MeldeAenderung() => CanExecuteChanged?.Invoke(this, System.EventArgs.Empty);
}
