using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using ElreTro.Core;

namespace ElreTro.Pdf;

/// <summary>
/// Rendert PDF-Seiten mit PDFium (<c>pdfium</c>) zu Bildern und wandelt die rohen Pixel in PNG.
/// </summary>
public static class SeitenRenderer
{
	// FPDFBitmap-Format: 4 Byte/Pixel, BGRx, Zeilenbreite ohne Polsterung. Anmerkungen werden mitgerendert.

	private const int FormatBgrx = 3;
	private const int MitAnmerkungen = 0x01; // FPDF_ANNOT
	/// <summary>
	/// Both the one-time library initialization and every render run under this lock.
	/// </summary>
	private static readonly object Sperre = new(); // PDFium ist nicht parallelfest

	/// <summary>P/Invoke-Aufrufe in die PDFium-Bibliothek.</summary>
	private static class Nativ
	{
		private const string Bibliothek = "pdfium";

		[DllImport(Bibliothek)] public static extern void FPDF_InitLibrary();
		[DllImport(Bibliothek)] public static extern nint FPDF_LoadMemDocument(nint daten, int groesse, nint passwort);
		[DllImport(Bibliothek)] public static extern CULong FPDF_GetLastError();
		[DllImport(Bibliothek)] public static extern int FPDF_GetPageCount(nint dokument);
		[DllImport(Bibliothek)] public static extern nint FPDF_LoadPage(nint dokument, int index);
		[DllImport(Bibliothek)] public static extern double FPDF_GetPageWidth(nint blatt);
		[DllImport(Bibliothek)] public static extern double FPDF_GetPageHeight(nint blatt);
		[DllImport(Bibliothek)] public static extern nint FPDFBitmap_CreateEx(int breite, int hoehe, int format, nint pixel, int zeilenLaenge);
		[DllImport(Bibliothek)] public static extern void FPDF_RenderPageBitmap(nint bitmap, nint blatt, int x, int y, int breite, int hoehe, int drehung, int schalter);
		[DllImport(Bibliothek)] public static extern void FPDFBitmap_Destroy(nint bitmap);
		[DllImport(Bibliothek)] public static extern void FPDF_ClosePage(nint blatt);
		[DllImport(Bibliothek)] public static extern void FPDF_CloseDocument(nint dokument);
	}

	/// <summary>
	/// Read and set only inside the lock, so FPDF_InitLibrary runs once per process.
	/// </summary>
	private static bool _bereit;

	/// <summary>Rendert die angegebene Seite (ab 1) zu einem rohen BGRx-Bild.
	/// <c>null</c> bei nicht lesbarer Datei oder Seite oder unbrauchbarer Seitenzahl (mit Warnung ins Protokoll).</summary>
	internal static (byte[] Daten, int Breite, int Hoehe)? RendereRoh(string pdfPfad, int seite, int dpi)
	{
		var daten = File.ReadAllBytes(pdfPfad);
		lock (Sperre)
			return RendereSeite(daten, seite, dpi);
	}

	/// <summary>Wie <see cref="RendereRoh(string, int, int)"/>, für eine PDF im Speicher.</summary>
	internal static (byte[] Daten, int Breite, int Hoehe)? RendereRoh(byte[] pdf, int seite, int dpi)
	{
		lock (Sperre)
			return RendereSeite(pdf, seite, dpi);
	}

	/// <summary>Rendert die Seite (ab 1) als PNG-Datei im Temp-Unterordner <c>brarito-zugferd-seiten</c>
	/// (von <see cref="TempOrdnung"/> geräumt) und liefert ihren Pfad; <c>null</c>, wenn die Seite nicht gerendert werden kann.</summary>
	public static string? Rendere(string pdfPfad, int seite, int dpi)
	{
		if (RendereRoh(pdfPfad, seite, dpi) is not { } roh)
			return null;
		var ordner = Path.Combine(Path.GetTempPath(), "brarito-zugferd-seiten");
		Directory.CreateDirectory(ordner);
		// A new name per call: a viewer may still hold the previous image of the same page open.
		var ziel = Path.Combine(ordner, Guid.NewGuid().ToString("N") + ".png");
		File.WriteAllBytes(ziel, Png(roh.Daten, roh.Breite, roh.Hoehe));
		return ziel;
	}

	// Der Seitenblock aus <see cref="RendereRoh"/>, gerufen im lock.
	private static (byte[] Daten, int Breite, int Hoehe)? RendereSeite(byte[] daten, int seite, int dpi)
	{
		if (!_bereit)
		{
			Nativ.FPDF_InitLibrary();
			_bereit = true;
		}

		// The document bytes stay pinned until the document is closed in the finally block,
		// because PDFium reads the memory in place.
		var datenZ = GCHandle.Alloc(daten, GCHandleType.Pinned);
		nint dokument = 0, blatt = 0, bitmap = 0;
		try
		{
			dokument = Nativ.FPDF_LoadMemDocument(datenZ.AddrOfPinnedObject(), daten.Length, 0);
			if (dokument == 0)
			{
				Protokoll.Warnung($"Seitenbild: PDF nicht lesbar (PDFium-Fehler {Nativ.FPDF_GetLastError().Value}).");
				return null;
			}
			// Pages count from 1 here, while PDFium counts from 0.
			if (seite < 1 || seite > Nativ.FPDF_GetPageCount(dokument))
			{ Protokoll.Warnung($"Seitenbild: Seite {seite} gibt es nicht."); return null; }
			blatt = Nativ.FPDF_LoadPage(dokument, seite - 1);
			if (blatt == 0)
			{ Protokoll.Warnung($"Seitenbild: Seite {seite} nicht lesbar."); return null; }

			// 72 Punkt = 1 Zoll (PDF)
			var breite = Math.Max(1, (int)Math.Round(Nativ.FPDF_GetPageWidth(blatt) * dpi / 72.0));
			// Worked example: an A4 height of 842 pt at 150 dpi gives round(842·150/72) = 1754
			// pixels. Math.Max keeps each dimension at 1 or more for degenerate pages.
			var hoehe = Math.Max(1, (int)Math.Round(Nativ.FPDF_GetPageHeight(blatt) * dpi / 72.0));
			// Four bytes per pixel with no padding, so the stride the Png method assumes is
			// width·4.
			var zeilenLaenge = breite * 4;
			var bild = new byte[zeilenLaenge * hoehe];
			// The buffer starts white because PDFium draws onto the existing pixels. Transparent
			// page areas therefore come out white.
			bild.AsSpan().Fill(255); // Seite weiß
			var bildZ = GCHandle.Alloc(bild, GCHandleType.Pinned);
			try
			{
				bitmap = Nativ.FPDFBitmap_CreateEx(breite, hoehe, FormatBgrx, bildZ.AddrOfPinnedObject(), zeilenLaenge);
				if (bitmap == 0)
				{ Protokoll.Warnung("Seitenbild: kein Speicher für das Bild."); return null; }
				// The return value is not checked. The bitmap wraps the managed array, so it is
				// destroyed in the outer finally before the pixels are returned.
				Nativ.FPDF_RenderPageBitmap(bitmap, blatt, 0, 0, breite, hoehe, 0, MitAnmerkungen);
			}
			finally { bildZ.Free(); }
			return (bild, breite, hoehe);
		}
		finally
		{
			// Teardown runs in reverse order of creation: bitmap, then page, then document, and
			// the pin is released last.
			if (bitmap != 0) Nativ.FPDFBitmap_Destroy(bitmap);
			if (blatt != 0) Nativ.FPDF_ClosePage(blatt);
			if (dokument != 0) Nativ.FPDF_CloseDocument(dokument);
			datenZ.Free();
		}
	}

	/// <summary>Rohe BGRx-Pixel zu PNG (zlib mit <c>Fastest</c>). Filtertyp 0 je Zeile, Bit-Tiefe 8, Farbtyp 2 (RGB);
	/// das vierte Byte fällt weg.</summary>
	internal static byte[] Png(byte[] bgrx, int breite, int hoehe)
	{
		using var soll = new MemoryStream();
		using (var kompr = new ZLibStream(soll, CompressionLevel.Fastest, leaveOpen: true))
		{
			// Each row starts with a filter-type byte. It stays 0 because the array is new and
			// only bytes 1 and up are written.
			var zeile = new byte[1 + breite * 3];
			for (var y = 0; y < hoehe; y++)
			{
				var versatz = y * breite * 4;
				for (var x = 0; x < breite; x++)
				{
					// BGRx is reordered to RGB, so source byte 2 goes first and the x byte is
					// dropped.
					zeile[1 + x * 3] = bgrx[versatz + x * 4 + 2];
					zeile[2 + x * 3] = bgrx[versatz + x * 4 + 1];
					zeile[3 + x * 3] = bgrx[versatz + x * 4 + 0];
				}
				kompr.Write(zeile);
			}
		}
		using var ziel = new MemoryStream();
		// Standard PNG file signature.
		ziel.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
		var ihdr = new byte[13];
		BinaryPrimitives.WriteInt32BigEndian(ihdr, breite);
		BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), hoehe);
		// The remaining IHDR bytes stay 0, which means compression 0, filter 0 and no interlacing.
		ihdr[8] = 8; // Bit-Tiefe
		ihdr[9] = 2; // Farbtyp RGB
		Block(ziel, "IHDR", ihdr);
		// The whole zlib stream goes into a single IDAT chunk. It is complete only because the
		// ZLibStream was disposed above.
		Block(ziel, "IDAT", soll.ToArray());
		Block(ziel, "IEND", Array.Empty<byte>());
		return ziel.ToArray();
	}

	private static void Block(Stream ziel, string typ, byte[] inhalt)
	{
		var laenge = new byte[4];
		BinaryPrimitives.WriteInt32BigEndian(laenge, inhalt.Length);
		ziel.Write(laenge);
		var typBytes = System.Text.Encoding.ASCII.GetBytes(typ);
		ziel.Write(typBytes);
		ziel.Write(inhalt);
		// The CRC covers the type and the data but not the length, starting from 0xFFFFFFFF with a
		// final inversion as PNG requires.
		var crc = Crc(Crc(0xFFFFFFFF, typBytes), inhalt) ^ 0xFFFFFFFF;
		var crcBytes = new byte[4];
		BinaryPrimitives.WriteUInt32BigEndian(crcBytes, crc);
		ziel.Write(crcBytes);
	}

	private static readonly uint[] CrcTabelle = BaueCrcTabelle();

	private static uint[] BaueCrcTabelle()
	{
		var tabelle = new uint[256];
		for (uint n = 0; n < 256; n++)
		{
			var c = n;
			// Reflected CRC-32 polynomial as used by PNG and zlib.
			for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
			tabelle[n] = c;
		}
		return tabelle;
	}

	private static uint Crc(uint crc, byte[] daten)
	{
		foreach (var b in daten) crc = CrcTabelle[(int)((crc ^ b) & 0xFF)] ^ (crc >> 8);
		return crc;
	}
}
