/*
 * Keeps a single child at no less than the largest minimum size found down its chain of single
 * visual children, and switches the scroll bars of the nearest enclosing ScrollViewer to match. On
 * attach it finds that viewer and remeasures whenever the viewer's Bounds change. After each
 * layout pass it remeasures if the computed minimum differs from the one cached in _mindest by the
 * last measure. Detaching removes both handlers.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.VisualTree;

namespace ElreTro.Desktop.Views;

/// <summary>Rahmenschutz einer Dialogkarte: Die Karte wird nie kleiner als ihre eigene Mindestgroesse gemessen; reicht der Platz der umgebenden ScrollViewer-Sicht nicht aus, werden deren Bildlaufleisten horizontal/vertikal eingeschaltet.</summary>
public sealed class Rahmenschutz : Decorator
{
   private ScrollViewer _sicht;
   private Size _mindest;

   protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
   {
      base.OnAttachedToVisualTree(e);
      // Can be null; then scroll bars are left alone and infinite constraints fall back to zero.
      _sicht = this.FindAncestorOfType<ScrollViewer>();
      if (_sicht is not null)
         _sicht.PropertyChanged += SichtGeaendert;
      LayoutUpdated += NachLayout;
   }

   protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
   {
      LayoutUpdated -= NachLayout;
      if (_sicht is not null)
         _sicht.PropertyChanged -= SichtGeaendert;
      _sicht = null;
      base.OnDetachedFromVisualTree(e);
   }

   private void SichtGeaendert(object sender, AvaloniaPropertyChangedEventArgs e)
   {
      if (Equals(e.Property, BoundsProperty))
         InvalidateMeasure();
   }

   private void NachLayout(object sender, EventArgs e)
   {
      // Picks up MinWidth, MinHeight or Margin changes deeper in the chain.
      if (Mindestgroesse(Child) != _mindest)
         InvalidateMeasure();
   }

   protected override Size MeasureOverride(Size availableSize)
   {
      if (Child == null) return default;
      var verfuegbar = _sicht?.Bounds.Size ?? default;
      // An infinite constraint is replaced by the viewer's own size, so the child lays out to the
      // visible area rather than without bounds.
      var verfuegbarEffektiv = new Size(double.IsInfinity(availableSize.Width) ? verfuegbar.Width : availableSize.Width, double.IsInfinity(availableSize.Height) ? verfuegbar.Height : availableSize.Height);
      Child.Measure(verfuegbarEffektiv);
      _mindest = Mindestgroesse(Child);
      // Example: space 300x200, minimum 400x150 gives 400x200, and the child is measured again at
      // that size.
      var priorisiert = new Size(Math.Max(verfuegbarEffektiv.Width, _mindest.Width), Math.Max(verfuegbarEffektiv.Height, _mindest.Height));
      if (priorisiert != verfuegbarEffektiv)
         Child.Measure(priorisiert);
      if (_sicht is not null)
      {
         // The 0.5 tolerance ignores rounding, so a minimum of 400.3 against 400 keeps the bar
         // disabled; a zero viewport also keeps it disabled.
         _sicht.HorizontalScrollBarVisibility = _mindest.Width > verfuegbar.Width + 0.5 && verfuegbar.Width > 0 ? Avalonia.Controls.Primitives.ScrollBarVisibility.Auto : Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
         _sicht.VerticalScrollBarVisibility = _mindest.Height > verfuegbar.Height + 0.5 && verfuegbar.Height > 0 ? Avalonia.Controls.Primitives.ScrollBarVisibility.Auto : Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
      }
      return priorisiert;
   }

   /// <summary>Groesste MinWidth/MinHeight entlang der Kette einzelner visueller Kinder, jeweils zuzueglich der bis dahin aufsummierten Raender.</summary>
   internal static Size Mindestgroesse(Control inhalt)
   {
      double breite = 0, hoehe = 0, randBreite = 0, randHoehe = 0;
      Control aktuell = inhalt;
      while (aktuell is not null)
      {
         randBreite += aktuell.Margin.Left + aktuell.Margin.Right;
         randHoehe += aktuell.Margin.Top + aktuell.Margin.Bottom;
         // Example: an outer Margin of 10 on each side and an inner MinWidth of 100 give 120.
         breite = Math.Max(breite, aktuell.MinWidth + randBreite);
         hoehe = Math.Max(hoehe, aktuell.MinHeight + randHoehe);
         var kinder = aktuell.GetVisualChildren();
         // The walk stops at the first control with zero or several visual children, or whose only
         // child is not a Control.
         aktuell = kinder.Count() == 1 ? kinder.First() as Control : null;
      }
      return new Size(breite, hoehe);
   }

   protected override Size ArrangeOverride(Size finalSize)
   {
      Child?.Arrange(new Rect(finalSize));
      return finalSize;
   }
}
