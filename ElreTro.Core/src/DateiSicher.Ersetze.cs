namespace ElreTro.Core;

public static partial class DateiSicher
{
    /// <summary>
    ///     Ersetzt <paramref name="ziel" /> durch die fertige Temp-Datei aus demselben Ordner.
    ///     Ein Leser oder Virenscanner, der das Ziel kurz offen hält, bekommt ein paar Versuche Zeit.
    /// </summary>
    private static void Ersetze(string temp, string ziel)
    {
        for (var versuch = 1; ; versuch++)
        {
            try
            {
                File.Move(temp, ziel, overwrite: true);
                return;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException && versuch < 10)
            {
                Thread.Sleep(50 * versuch);
            }
        }
    }
}
