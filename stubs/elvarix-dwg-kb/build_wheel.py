"""Builds the elvarix-dwg-kb stand-in as a wheel of the given version into a folder:
python3 build_wheel.py VERSION OUTDIR (no build backend needed, so no index either)."""
import base64
import hashlib
import os
import sys
import zipfile

here = os.path.dirname(os.path.abspath(__file__))
version, out = sys.argv[1], sys.argv[2]
info = "elvarix_dwg_kb-%s.dist-info" % version
files = {}
for name in ("__init__.py", "cli.py"):
    with open(os.path.join(here, "elvarix_dwg_kb", name), "rb") as f:
        files["elvarix_dwg_kb/" + name] = f.read()
files[info + "/METADATA"] = ("Metadata-Version: 2.1\nName: elvarix-dwg-kb\nVersion: %s\n"
                             "Summary: Stand-in for the elvarix-dwg-kb drawing knowledge base\n" % version).encode()
files[info + "/WHEEL"] = b"Wheel-Version: 1.0\nGenerator: build_wheel.py\nRoot-Is-Purelib: true\nTag: py3-none-any\n"
files[info + "/entry_points.txt"] = b"[console_scripts]\nelvarix-dwg-kb = elvarix_dwg_kb.cli:main\n"
record = ""
for name, data in files.items():
    digest = base64.urlsafe_b64encode(hashlib.sha256(data).digest()).rstrip(b"=").decode()
    record += "%s,sha256=%s,%d\n" % (name, digest, len(data))
files[info + "/RECORD"] = (record + info + "/RECORD,,\n").encode()
os.makedirs(out, exist_ok=True)
with zipfile.ZipFile(os.path.join(out, "elvarix_dwg_kb-%s-py3-none-any.whl" % version), "w") as whl:
    for name, data in files.items():
        whl.writestr(name, data)
