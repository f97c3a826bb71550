#!/usr/bin/env python3
"""Part of the TechIDHost stand-in: puts an agent release into a data folder, as the maker's portal would.

    python3 stubs/TechIDHost/make_release.py DATA_FOLDER VERSION [--hash HASH] [--stability general]

Zips the run folder's agent (out/TechIDAgent.exe with its DLLs) as releases/TechIDAgent_VERSION.zip and
writes releases.json with that one release: its SHA-256 hash (or HASH, to offer a wrong one) and
UpdatePercent 100.
"""
import argparse, hashlib, json, os, zipfile

root = os.path.dirname(os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
ap = argparse.ArgumentParser()
ap.add_argument("data")
ap.add_argument("version")
ap.add_argument("--hash")
ap.add_argument("--stability", default="general")
a = ap.parse_args()

name = f"TechIDAgent_{a.version}.zip"
os.makedirs(os.path.join(a.data, "releases"), exist_ok=True)
archive = os.path.join(a.data, "releases", name)
run_folder = os.path.join(root, "out")
with zipfile.ZipFile(archive, "w") as z:
    for f in sorted(os.listdir(run_folder)):
        if f.endswith((".exe", ".dll", ".config")) and (f.startswith("TechIDAgent.") or f.startswith(("System.", "Microsoft."))):
            z.write(os.path.join(run_folder, f), f)
digest = hashlib.sha256(open(archive, "rb").read()).hexdigest()
release = {"Product": "techidagent", "Platform": "windows", "Stability": a.stability, "Version": a.version,
           "File": name, "DownloadHash": a.hash or digest, "UpdatePercent": 100}
json.dump([release], open(os.path.join(a.data, "releases.json"), "w"), indent=1)
print(archive, digest)
