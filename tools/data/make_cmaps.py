#!/usr/bin/env python3
"""Writes the predefined CMaps and the CID-to-Unicode tables of Extract/FontDecoding:
  001_GarrarixPdf/data/Garrarix.Pdf.Extract.PredefinedCMaps.bin (read by PredefinedCMaps.cs)
  001_GarrarixPdf/data/Garrarix.Pdf.Extract.CidUnicode.bin      (read by CidToUnicode.cs and CodeTextTable.cs)

Source: Debian's poppler-data package (usr/share/poppler/cMap/Adobe-{GB1,CNS1,Japan1,Korea1}, Adobe's
published CMap files, and usr/share/poppler/cidToUnicode/, one Unicode value per CID).
Every CMap is stored in its plainest form: its own codespaces and CID ranges (form 0, no base),
with usecmap as its parent. notdef ranges are left out.
Usage: make_cmaps.py <unpacked root> <data folder>
"""
import os, re, struct, sys, zlib

root, data = sys.argv[1], sys.argv[2]
poppler = os.path.join(root, 'usr/share/poppler')
ORDERINGS = ['GB1', 'CNS1', 'Japan1', 'Korea1']

def varint(n):
    out = bytearray()
    while True:
        b = n & 0x7F
        n >>= 7
        if n:
            out.append(b | 0x80)
        else:
            out.append(b)
            return bytes(out)

def name(s):
    b = s.encode('ascii')
    return bytes([len(b)]) + b

def hexcode(token):
    h = token.strip('<>')
    return int(h, 16), len(h) // 2

records = []
for index, ordering in enumerate(ORDERINGS):
    folder = os.path.join(poppler, 'cMap', 'Adobe-' + ordering)
    for file in sorted(os.listdir(folder)):
        text = open(os.path.join(folder, file), encoding='latin-1').read()
        text = re.sub(r'%[^\n]*', '', text)
        if 'begincodespacerange' not in text:
            continue
        cmap_name = re.search(r'/CMapName\s+/(\S+)', text).group(1)
        use = re.search(r'/(\S+)\s+usecmap', text)
        vertical = 1 if re.search(r'/WMode\s+1', text) else 0
        spaces, entries = [], []
        for block in re.findall(r'begincodespacerange(.*?)endcodespacerange', text, re.S):
            for low, high in re.findall(r'(<[0-9A-Fa-f]+>)\s*(<[0-9A-Fa-f]+>)', block):
                (lo, length), (hi, _) = hexcode(low), hexcode(high)
                spaces.append((length, lo, hi))
        for block in re.findall(r'begincidrange(.*?)endcidrange', text, re.S):
            for low, high, cid in re.findall(r'(<[0-9A-Fa-f]+>)\s*(<[0-9A-Fa-f]+>)\s*(\d+)', block):
                entries.append((hexcode(low)[0], hexcode(high)[0], int(cid)))
        for block in re.findall(r'begincidchar(.*?)endcidchar', text, re.S):
            for code, cid in re.findall(r'(<[0-9A-Fa-f]+>)\s*(\d+)', block):
                c = hexcode(code)[0]
                entries.append((c, c, int(cid)))
        entries.sort()
        body = bytearray(name(cmap_name) + bytes([index, vertical]) + name(use.group(1) if use else '') + name('') + bytes([0]))
        body += bytes([len(spaces)])
        for length, lo, hi in spaces:
            body += bytes([length]) + struct.pack('<II', lo, hi)
        body += varint(len(entries))
        previous_low, next_cid = 0, 0
        for lo, hi, cid in entries:
            delta = cid - next_cid
            body += varint(lo - previous_low) + varint((hi - lo) << 1) + varint(delta << 1 if delta >= 0 else (-delta << 1) - 1)
            previous_low, next_cid = lo, cid + (hi - lo) + 1
        records.append(bytes(body))

pack = b'AZCMAP01' + struct.pack('<H', len(records)) + b''.join(records)
open(os.path.join(data, 'Garrarix.Pdf.Extract.PredefinedCMaps.bin'), 'wb').write(zlib.compress(pack, 9))
print('CMaps:', len(records))

# CID-to-Unicode: per collection, the CodeTextTable form: "AZCT", entry count (uint32 LE), then per
# entry the code (uint32 LE), the text length in UTF-16 units (uint8) and the units (UTF-16 LE), by code.
collections = bytearray(b'AZCIDU01' + bytes([len(ORDERINGS)]))
for ordering in ORDERINGS:
    lines = open(os.path.join(poppler, 'cidToUnicode', 'Adobe-' + ordering), encoding='ascii').read().split('\n')
    table = bytearray()
    count = 0
    for cid, line in enumerate(lines):
        values = line.split()
        if not values or all(int(v, 16) == 0 for v in values):
            continue
        units = ''.join(chr(int(v, 16)) for v in values).encode('utf-16-le')
        table += struct.pack('<I', cid) + bytes([len(units) // 2]) + units
        count += 1
    table = b'AZCT' + struct.pack('<I', count) + table
    collections += name(ordering) + struct.pack('<I', len(table)) + table
open(os.path.join(data, 'Garrarix.Pdf.Extract.CidUnicode.bin'), 'wb').write(zlib.compress(bytes(collections), 9))
print('CID-to-Unicode collections:', len(ORDERINGS))
