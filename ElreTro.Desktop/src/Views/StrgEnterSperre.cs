using Avalonia.Input;

namespace ElreTro.Desktop.Views;

/// <summary>Laesst einen STRG+Enter-KeyDown nur einmal durch, bis Enter oder STRG losgelassen oder die Sperre zurueckgesetzt wird.</summary>
internal sealed class StrgEnterSperre
{
   private bool _gehalten;

   /// <summary>Wahr genau einmal pro STRG+Enter-KeyDown; danach erst nach Losgelassen oder Zuruecksetzen wieder wahr. Andere Tasten sind immer erlaubt.</summary>
   public bool Erlaubt(Key taste, KeyModifiers umschalt)
   {
      if (taste != Key.Enter || !umschalt.HasFlag(KeyModifiers.Control)) return true;
      // Auto-repeat KeyDown events while the keys stay held are rejected until Losgelassen or
      // Zuruecksetzen clears the flag.
      if (_gehalten) return false;
      _gehalten = true;
      return true;
   }

   public void Losgelassen(Key taste)
   {
      // Releasing either Ctrl key or Enter ends the press; other keys leave the lock set.
      if (taste is Key.Enter or Key.LeftCtrl or Key.RightCtrl) _gehalten = false;
   }

   public void Zuruecksetzen() => _gehalten = false;
}
