using System.Collections.Generic;
using ElreTro.Core;

namespace ElreTro.Pdf;

/// <summary>
/// Eine fachliche Validierungsregel aus den mitgelieferten deutschen Regeltexten: Kennung (BR-…/BR-DE-…/BR-CO-…/BR-CL-…), Art,
/// die betroffenen Bereiche (BT) und der deutsche Text.
/// </summary>
/// <param name="Bt">Die Bereiche der E-Rechnung, auf die sich die Regel bezieht; leer, wenn der Eintrag keine nennt.</param>
/// <param name="Text">Der deutsche Text, <c>null</c> wenn keiner hinterlegt ist.</param>
public sealed record Regeltext(
	string Regel, RegeltextArt Art, IReadOnlyList<string> Bt, string? Text);
