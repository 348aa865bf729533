#!/usr/bin/env python3
"""Writes the blank placeholder images of Assets/ (one flat colour each); run it in this folder."""
import struct, zlib

def png(groesse, farbe):
    # One RGBA scanline repeated; every row starts with filter byte 0.
    zeile = b"\0" + bytes(farbe) * groesse
    def block(art, daten):
        return struct.pack(">I", len(daten)) + art + daten + struct.pack(">I", zlib.crc32(art + daten))
    kopf = struct.pack(">IIBBBBB", groesse, groesse, 8, 6, 0, 0, 0)
    return (b"\x89PNG\r\n\x1a\n" + block(b"IHDR", kopf)
            + block(b"IDAT", zlib.compress(zeile * groesse)) + block(b"IEND", b""))

def ico(groesse, farbe):
    # An ICO file with one PNG-encoded image, as Vista and later read it.
    bild = png(groesse, farbe)
    return (struct.pack("<HHH", 0, 1, 1)
            + struct.pack("<BBBBHHII", groesse % 256, groesse % 256, 0, 0, 1, 32, len(bild), 22) + bild)

dateien = {
    "app.png": png(64, (0x3B, 0x6E, 0xA8, 0xFF)),
    "symbol.ico": ico(32, (0x3B, 0x6E, 0xA8, 0xFF)),
    "tray-bereit.ico": ico(32, (0x1B, 0x7F, 0x3B, 0xFF)),
    "tray-wartet.ico": ico(32, (0xB4, 0x53, 0x09, 0xFF)),
    "tray-fehler.ico": ico(32, (0xC9, 0x3A, 0x2C, 0xFF)),
}
for name, inhalt in dateien.items():
    with open(name, "wb") as f:
        f.write(inhalt)
