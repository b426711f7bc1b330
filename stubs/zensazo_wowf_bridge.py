"""Stand-in for the launcher package's setup helper (setup/zensazo_wowf_bridge.py).

The real helper ships only inside the launcher package, pinned by SHA-256. This one
speaks the same line protocol to ClientPreparation and does the work on the files it
is given: it reads the client's build from its version resource and hashes it, and
reads the install's .build.info.

    python zensazo_wowf_bridge.py MODE --client EXE --data-root DIR --state DIR --server-build B

Each stdout line is JSON: {"progress": {...}} while working, then {"result": {...}}.
"""
import argparse
import hashlib
import json
import os
import sys

PRODUCT = "wow_classic_beta"


def emit(kind, value):
    print(json.dumps({kind: value}), flush=True)


def progress(activity, percent=None, detail=""):
    emit("progress", {"activity": [activity], "percent": percent, "detail": detail})


def file_version(data):
    """The FileVersion string of a VS_VERSION_INFO resource: header, UTF-16 key, 4-byte padding, value."""
    key = "FileVersion\0".encode("utf-16-le")
    at = data.find(key)
    while at >= 6:
        start = at - 6 + ((6 + len(key) + 3) & ~3)
        end = start
        while end + 1 < len(data) and data[end:end + 2] != b"\0\0":
            end += 2
        value = data[start:end].decode("utf-16-le", "replace").strip()
        if (at - 6) % 2 == 0 and value:
            return value
        at = data.find(key, at + 2)
    return ""


def build_info_row(path):
    """The active wow_classic_beta row of a .build.info, keyed by column name."""
    with open(path, encoding="utf-8") as f:
        lines = f.read().replace("\r\n", "\n").split("\n")
    columns = [cell.split("!")[0] for cell in lines[0].split("|")]
    for line in lines[1:]:
        row = dict(zip(columns, line.split("|")))
        if row.get("Product") == PRODUCT and row.get("Active") == "1":
            return columns, row
    raise RuntimeError("The game install has no active " + PRODUCT + " build.")


def identify(client):
    progress("Checking the game", 0, os.path.basename(client))
    with open(client, "rb") as f:
        data = f.read()
    if data[:2] != b"MZ":
        raise RuntimeError("The selected file is not a Windows game executable.")
    build = file_version(data)
    parts = build.split(".")
    if len(parts) != 4 or not all(p.isdigit() for p in parts):
        raise RuntimeError("The game executable does not identify a complete client build version.")
    build = ".".join(str(int(p)) for p in parts)
    return build, len(data), hashlib.sha256(data).hexdigest().upper()


def base_result(args):
    build, size, sha = identify(args.client)
    install = os.path.dirname(os.path.dirname(args.client))
    progress("Reading the game install", 50, ".build.info")
    _, row = build_info_row(os.path.join(install, ".build.info"))
    return {
        "ok": True, "error": None, "build": build, "launchPath": None, "workingDirectory": None,
        "dataRoot": args.data_root, "prepared": False, "profileRoot": None,
        "privateBuildKey": "", "privateBuildConfigKey": "", "privateBuildConfigSha256": "",
        "cdnConfigKey": row.get("CDN Key", ""), "sourceBuildConfigKey": row.get("Build Key", ""),
        "profileSchema": 1, "profileMode": "derived", "product": PRODUCT,
        "clientSize": size, "clientSha256": sha, "fileVersionName": build,
        "verificationMode": "sha256",
    }


def inspect(args):
    return base_result(args)


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("mode", choices=["inspect"])
    parser.add_argument("--client", required=True)
    parser.add_argument("--data-root", required=True)
    parser.add_argument("--state", required=True)
    parser.add_argument("--server-build", required=True)
    args = parser.parse_args()
    try:
        result = {"inspect": inspect}[args.mode](args)
        progress("Done", 100)
    except (OSError, RuntimeError, ValueError) as e:
        result = {"ok": False, "error": str(e), "build": "", "prepared": False,
                  "privateBuildKey": "", "privateBuildConfigKey": "", "privateBuildConfigSha256": "", "cdnConfigKey": ""}
    emit("result", result)


if __name__ == "__main__":
    sys.exit(main())
