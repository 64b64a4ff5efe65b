#!/usr/bin/env python3
"""Writes 001_GarrarixPdf/data/Garrarix.Pdf.Extract.Glyphs.bin, the glyph table GlyphList.cs loads.

Sources (Debian bookworm packages, unpacked with `dpkg -x`):
  - libpdfbox2-java: the Adobe Glyph List (glyphlist.txt) and the ITC Zapf Dingbats glyph list
    (zapfdingbats.txt), in pdfbox2.jar under org/apache/pdfbox/resources/glyphlist/.
  - libgs10-common: the encoding vectors gs_std_e.ps, gs_mro_e.ps, gs_wan_e.ps, gs_sym_e.ps,
    gs_dbt_e.ps (and gs_il1_e.ps, which WinAnsi borrows from), in Resource/Init.
Usage: make_glyphs.py <unpacked root> <output file>
"""
import glob, os, re, struct, sys, zipfile, zlib

root, out = sys.argv[1], sys.argv[2]
jar = glob.glob(os.path.join(root, 'usr/share/java/pdfbox2-[0-9]*.jar'))[0]
init = glob.glob(os.path.join(root, 'usr/share/ghostscript/*/Resource/Init'))[0]

names = {}
with zipfile.ZipFile(jar) as z:
    for member in ('glyphlist.txt', 'zapfdingbats.txt'):
        for line in z.read('org/apache/pdfbox/resources/glyphlist/' + member).decode('ascii').splitlines():
            if not line or line.startswith('#'):
                continue
            name, codes = line.split(';')
            names[name] = ''.join(chr(int(c, 16)) for c in codes.split())

vectors = {}
def vector(file):
    text = open(os.path.join(init, file), encoding='latin-1').read()
    text = re.sub(r'%[^\n]*', '', text)
    m = re.search(r'^/(\w+Encoding)\s*$', text, re.M)
    tokens = text[m.end():].split()
    result, i = [], 0
    while tokens[i] != '256':
        t = tokens[i]
        if t.startswith('/'):
            result.append(t[1:]); i += 1
        elif t.endswith('Encoding') and tokens[i + 3] == 'getinterval':
            start, count = int(tokens[i + 1]), int(tokens[i + 2])
            result.extend(vectors[t][start:start + count]); i += 6   # Name start count getinterval aload pop
        else:
            raise SystemExit('unexpected token %r in %s' % (t, file))
    assert len(result) == 256, (file, len(result))
    vectors[m.group(1)] = result
    return result

vector('gs_std_e.ps'); vector('gs_il1_e.ps')
# The order BaseEncoding numbers them: Standard, MacRoman, WinAnsi, Symbol, ZapfDingbats.
order = [vectors['StandardEncoding'], vector('gs_mro_e.ps'), vector('gs_wan_e.ps'), vector('gs_sym_e.ps'), vector('gs_dbt_e.ps')]

body = bytearray(b'AWGL' + bytes([1]) + struct.pack('>H', len(names)))
for name, text in names.items():
    units = text.encode('utf-16-be')
    body += bytes([len(name)]) + name.encode('ascii') + bytes([len(units) // 2]) + units
for encoding in order:
    for glyph in encoding:
        text = names.get(glyph, '')
        body += struct.pack('>H', ord(text) if len(text) == 1 else 0)
open(out, 'wb').write(zlib.compress(bytes(body), 9))
print(out, len(names), 'names')
