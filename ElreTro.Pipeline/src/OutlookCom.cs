using System.Globalization;
using System.Reflection;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using ElreTro.Core;

namespace ElreTro.Pipeline;

/// <summary>
/// Zugriff auf MAPI über Microsoft Outlook per Spät-Bindung.
///
/// Warum nicht einfach eine primary-interop-assembly
/// referenzieren: das wäre eine Abhängigkeit zur Compile-Zeit. Wer die Funktion nicht
/// nutzt, müsste die DLL trotzdem installiert haben oder der Start bräche ab.
///
/// Spät-Bindung über IDispatch braucht keine installierte Typbibliothek. Outlook muss
/// dennoch vorhanden sein; ist es nicht, meldet Starte das als Fehler.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class OutlookCom
{
  private const BindingFlags Get = BindingFlags.GetProperty;
  private const BindingFlags Set = BindingFlags.SetProperty;
  private const BindingFlags Call = BindingFlags.InvokeMethod;

  /// <summary>Neue Outlook-Instanz; ohne registriertes Outlook eine verständliche Fehlermeldung.</summary>
  public static object Starte() =>
    Activator.CreateInstance(
      Type.GetTypeFromProgID("Outlook.Application")
      ?? throw new InvalidOperationException(
        "Kein Mail-Client verfügbar: Weder MAPI (Standard-Mail-Client) noch Outlook gefunden. "
        + "Bitte einen MAPI-fähigen Mail-Client als Standard einrichten oder die Mail-Übergabe deaktivieren."))
    ?? throw new InvalidOperationException(
      "Outlook.Application konnte nicht instanziiert werden.");

  public static object Hole(object o, string name) =>
    o.GetType().InvokeMember(name, Get, null, o, null, CultureInfo.InvariantCulture)!;

  public static void Setze(object o, string name, object wert) =>
    o.GetType().InvokeMember(name, Set, null, o, [wert], CultureInfo.InvariantCulture);

  public static object Rufe(object o, string name, params object?[] args) =>
    o.GetType().InvokeMember(name, Call, null, o, args, CultureInfo.InvariantCulture)!;

  /// <summary>
  /// Wählt das Konto mit dieser SMTP-Adresse. Nicht gefunden, obwohl 'Absender'
  /// konfiguriert ist: es gilt das Standardkonto von Outlook.
  /// </summary>
  /// <remarks>
  /// Ohne diese Angabe versendet Outlook über das Standardkonto.
  /// </remarks>
  public static void WaehleKonto(object outlook, object mail, string absender)
  {
    if (string.IsNullOrWhiteSpace(absender)) return;

    var konten = Hole(Hole(outlook, "Session"), "Accounts");
    int anzahl = (int)Hole(konten, "Count");
    // Outlook collections are 1-based.
    for (int i = 1; i <= anzahl; i++)
    {
      var konto = Rufe(konten, "Item", i);
      // SmtpAddress may be missing; "as string" turns that into null, which never matches.
      if (string.Equals(Hole(konto, "SmtpAddress") as string, absender.Trim(),
          StringComparison.OrdinalIgnoreCase))
      {
        Setze(mail, "SendUsingAccount", konto);
        return;
      }
    }

    // The mail is still sent, just through the default account.
    Protokoll.Warnung($"Outlook-Konto '{absender}' nicht gefunden – es gilt das Standardkonto.");
  }

  /// <summary>
  /// Führt die Aktion auf einem eigenen STA-Thread aus, wie ihn Outlook-COM erwartet.
  /// </summary>
  public static Task<T> AufSta<T>(Func<T> aktion)
  {
    // Die Ausnahme verlässt den Thread nicht, sondern wird der wartenden Seite
    // gemeldet, die sie protokolliert.
    var fertig = new TaskCompletionSource<T>();
    var faden = new Thread(() =>
    {
      try { fertig.SetResult(aktion()); }
      catch (Exception ex) { fertig.SetException(ex.InnerException ?? ex); }
    })
    {
      // A background thread does not keep the process alive if Outlook hangs.
      IsBackground = true,
      Name = "Outlook"
    };

    // The apartment state must be set before Start; afterwards it can no longer be changed.
    faden.SetApartmentState(ApartmentState.STA);
    faden.Start();

    return fertig.Task;
  }
}
