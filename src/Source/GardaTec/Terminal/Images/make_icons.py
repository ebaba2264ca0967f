# Writes the 16x16 toolbar icons of EnvironmentSetEditor.xaml (the first commit names them but lacks the files):
# simple stand-in glyphs, a plus, two overlapping pages and a cross. Run: python3 make_icons.py (in this folder).
import struct, zlib

def png(name, pixels):
    raw = b"".join(b"\0" + b"".join(struct.pack("BBBB", *pixels(x, y)) for x in range(16)) for y in range(16))
    chunk = lambda t, d: struct.pack(">I", len(d)) + t + d + struct.pack(">I", zlib.crc32(t + d) & 0xffffffff)
    data = b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", 16, 16, 8, 6, 0, 0, 0)) + chunk(b"IDAT", zlib.compress(raw)) + chunk(b"IEND", b"")
    open(name, "wb").write(data)

clear = (0, 0, 0, 0)
png("Plus16.png", lambda x, y: (0, 128, 0, 255) if (7 <= x <= 8 and 2 <= y <= 13) or (7 <= y <= 8 and 2 <= x <= 13) else clear)
page = lambda x, y, l, t: l <= x <= l + 8 and t <= y <= t + 9 and (x in (l, l + 8) or y in (t, t + 9))
png("Copy16.png", lambda x, y: (40, 40, 120, 255) if page(x, y, 2, 1) or page(x, y, 6, 5) else clear)
png("DeleteItem16.png", lambda x, y: (200, 0, 0, 255) if 3 <= x <= 12 and (abs(x - y) <= 0 or abs(x + y - 15) <= 0 or abs(x - y) == 1 and 3 <= y <= 12 or abs(x + y - 15) == 1 and 3 <= y <= 12) else clear)
