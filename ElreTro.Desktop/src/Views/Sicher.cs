/*
 * Awaits the given work and logs any exception with the context instead of rethrowing it.
 */
using System;
using System.Threading.Tasks;
using ElreTro.Core;

namespace ElreTro.Desktop.Views;

internal static class Sicher
{
   public static async void Lauf(Func<Task> arbeit, string kontext)
   {
      try
      {
         await arbeit();
      }
      catch (Exception e)
      {
         Protokoll.Fehler($"{kontext} fehlgeschlagen: {e}");
      }
   }
}
