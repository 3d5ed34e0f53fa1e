#!/bin/bash
# Stand-in fonts: Windows' fonts can't be had on this host, so this script copies Debian's free fonts
# (fonts-dejavu-core, fonts-liberation, fonts-noto-core) under the exact family names that the print
# templates ask for, into the user's font folder, and refreshes fontconfig. Needs python3-fonttools.
set -euo pipefail
OUT="${XDG_DATA_HOME:-$HOME/.local/share}/fonts/pelralin-standins"
mkdir -p "$OUT"
D=/usr/share/fonts/truetype
/usr/bin/python3 - "$OUT" <<PY
import sys
from fontTools.ttLib import TTFont
out = sys.argv[1]
D = "$D"
sans = (D + "/dejavu/DejaVuSans.ttf", D + "/dejavu/DejaVuSans-Bold.ttf")
naskh = (D + "/noto/NotoNaskhArabic-Regular.ttf", D + "/noto/NotoNaskhArabic-Bold.ttf")
table = {
    "Segoe UI": sans, "Arial": sans, "Tahoma": sans, "Calibri": sans,
    "Times New Roman": (D + "/liberation/LiberationSerif-Regular.ttf", D + "/liberation/LiberationSerif-Bold.ttf"),
    "Consolas": (D + "/dejavu/DejaVuSansMono.ttf", D + "/dejavu/DejaVuSansMono-Bold.ttf"),
    "Traditional Arabic": naskh, "Simplified Arabic": naskh,
}
for family, (regular, bold) in table.items():
    for style, src in (("Regular", regular), ("Bold", bold)):
        f = TTFont(src)
        name = f["name"]
        for rec in list(name.names):
            if rec.nameID in (16, 17, 21, 22):
                name.removeNames(nameID=rec.nameID)
        for pid, eid, lid in ((3, 1, 0x409), (1, 0, 0)):
            name.setName(family, 1, pid, eid, lid)
            name.setName(style, 2, pid, eid, lid)
            name.setName(family + ("" if style == "Regular" else " Bold"), 4, pid, eid, lid)
            name.setName(family.replace(" ", "") + "-" + style, 6, pid, eid, lid)
        f.save("%s/%s-%s.ttf" % (out, family.replace(" ", ""), style))
PY
fc-cache -f "$OUT" >/dev/null
fc-list : family | grep -E '^(Segoe UI|Arial|Tahoma|Calibri|Times New Roman|Consolas|Traditional Arabic|Simplified Arabic)$' | sort -u
