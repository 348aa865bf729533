/*
 * Forwards each call to printer management in the pipeline or to the mail senders, holding no
 * state of its own. The two Windows-only members are marked for the platform analyzer.
 */
using System.Runtime.Versioning;

using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

// Bleibt dünn: die eigentliche Arbeit liegt in der Pipeline.
public static class WindowsDruckerDienst
{
	public static void PruefeName(string name) { WindowsDruckerVerwaltung.PruefeName(name); }
	public static string LegeAn(string druckerName, int port, string psTreiberName) { return WindowsDruckerVerwaltung.LegeAn(druckerName, port, psTreiberName); }
	public static string Entferne(string druckerName, int port, bool portMitEntfernen) { return WindowsDruckerVerwaltung.Entferne(druckerName, port, portMitEntfernen); }
	public static string FindePdfTreiber() { return WindowsDruckerVerwaltung.FindePdfTreiber(); }

	[SupportedOSPlatform("windows")]
	public static bool LaeuftAlsAdministrator() { return StandardMailVersender.LaeuftAlsAdministrator(); }

	// Meldet einen im Hintergrund gescheiterten Mailversand.
	[SupportedOSPlatform("windows")]
	public static event Action<string>? MailFehlgeschlagen
	{
		// Handlers are attached directly to HintergrundMailVersender.Fehlgeschlagen. Removing one
		// needs the same delegate instance.
		add { HintergrundMailVersender.Fehlgeschlagen += value; }
		remove { HintergrundMailVersender.Fehlgeschlagen -= value; }
	}
}
