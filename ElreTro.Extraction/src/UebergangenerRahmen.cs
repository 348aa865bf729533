namespace ElreTro.Extraction;

/// <summary>Der Rahmen einer übergangenen Position auf der Seite.</summary>
public sealed record UebergangenerRahmen(int Seite, double X, double Y, double Breite, double Hoehe);
