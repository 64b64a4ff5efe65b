#!/usr/bin/env python3
"""Writes 001_GarrarixPdf/data/Garrarix.Pdf.Search.Segmentation.bin, the word and sentence break table
SegmentationData.cs loads.

Source: the Unicode Character Database as Debian's unicode-data package ships it
(usr/share/unicode/auxiliary/WordBreakProperty.txt and SentenceBreakProperty.txt).
The property numbers are those of the WordBreak and SentenceBreak enums in Search/Unicode.
Usage: make_segmentation.py <unpacked root> <output file>
"""
import os, re, struct, sys

root, out = sys.argv[1], sys.argv[2]
aux = os.path.join(root, 'usr/share/unicode/auxiliary')
WORD = ['Other', 'CR', 'LF', 'Newline', 'Extend', 'ZWJ', 'Regional_Indicator', 'Format', 'Katakana',
        'Hebrew_Letter', 'ALetter', 'Single_Quote', 'Double_Quote', 'MidNumLet', 'MidLetter', 'MidNum',
        'Numeric', 'ExtendNumLet', 'WSegSpace']
SENTENCE = ['Other', 'CR', 'LF', 'Extend', 'Sep', 'Format', 'Sp', 'Lower', 'Upper', 'OLetter', 'Numeric',
            'ATerm', 'SContinue', 'STerm', 'Close']

values = [0] * 0x110000
def read(file, names, shift):
    for line in open(os.path.join(aux, file), encoding='utf-8'):
        line = line.split('#')[0].strip()
        if not line:
            continue
        codes, prop = [p.strip() for p in line.split(';')]
        first, _, last = codes.partition('..')
        for c in range(int(first, 16), int(last or first, 16) + 1):
            values[c] |= names.index(prop) << shift
read('WordBreakProperty.txt', WORD, 0)
read('SentenceBreakProperty.txt', SENTENCE, 5)

SHIFT = 7
size = 1 << SHIFT
blocks, stage1, stage2 = {}, [], []
for start in range(0, 0x110000, size):
    block = tuple(values[start:start + size])
    if block not in blocks:
        blocks[block] = len(blocks)
        stage2.extend(block)
    stage1.append(blocks[block])
data = b'AWZS' + struct.pack('<HII', SHIFT, len(stage1), len(blocks))
data += struct.pack('<%dH' % len(stage1), *stage1) + struct.pack('<%dH' % len(stage2), *stage2)
open(out, 'wb').write(data)
print(out, len(blocks), 'blocks', len(data), 'bytes')
