"""Stand-in for the launcher package's setup helper (setup/zensazo_wowf_bridge.py).

The real helper ships only inside the launcher package, pinned by SHA-256. This one
speaks the same line protocol to ClientPreparation and does the work on the files it
is given: it reads the client's build from its version resource and hashes it, reads
the install's .build.info and, in "prepare", builds the private profile:

    STATE/derived-builds/BUILD/         data/ (the install's data files, hard-linked)
                                        config/ (the derived build config, the CDN config)
    STATE/profiles/NUMBER-KEY/          .build.info selecting the derived build,
                                        Data -> derived-builds/BUILD, GAMEFOLDER -> the client's folder
    STATE/ready-receipts/NUMBER.json    the result, reported again by "inspect"

NUMBER is the last part of the server build; the storage is built in
STATE/NUMBER-prepare-PID first, so an interrupted run leaves only that folder.

    python zensazo_wowf_bridge.py MODE --client EXE --data-root DIR --state DIR --server-build B

Each stdout line is JSON: {"progress": {...}} while working, then {"result": {...}}.
"""
import argparse
import hashlib
import json
import os
import shutil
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
    """The header line and the active wow_classic_beta row of a .build.info, keyed by column name."""
    with open(path, encoding="utf-8") as f:
        lines = f.read().replace("\r\n", "\n").split("\n")
    columns = [cell.split("!")[0] for cell in lines[0].split("|")]
    for line in lines[1:]:
        row = dict(zip(columns, line.split("|")))
        if row.get("Product") == PRODUCT and row.get("Active") == "1":
            return lines[0], columns, row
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
    _, _, row = build_info_row(os.path.join(install, ".build.info"))
    return {
        "ok": True, "error": None, "build": build, "launchPath": None, "workingDirectory": None,
        "dataRoot": args.data_root, "prepared": False, "profileRoot": None,
        "privateBuildKey": "", "privateBuildConfigKey": "", "privateBuildConfigSha256": "",
        "cdnConfigKey": row.get("CDN Key", ""), "sourceBuildConfigKey": row.get("Build Key", ""),
        "profileSchema": 1, "profileMode": "derived", "product": PRODUCT,
        "clientSize": size, "clientSha256": sha, "fileVersionName": build,
        "verificationMode": "sha256",
    }


def config_path(storage, key):
    return os.path.join(storage, "config", key[:2], key[2:4], key)


def receipt_path(args):
    return os.path.join(args.state, "ready-receipts", args.server_build.split(".")[-1] + ".json")


def link_folder(target, link):
    """A directory junction on Windows, a symbolic link elsewhere."""
    if os.name == "nt":
        import _winapi
        _winapi.CreateJunction(target, link)
    else:
        os.symlink(target, link, target_is_directory=True)


def remove_tree(path):
    """Removes links as links, never what they point to."""
    if os.path.islink(path):
        os.unlink(path)
    elif getattr(os.path, "isjunction", lambda _: False)(path):
        os.rmdir(path)
    elif os.path.isdir(path):
        for entry in os.listdir(path):
            remove_tree(os.path.join(path, entry))
        os.rmdir(path)
    elif os.path.exists(path):
        os.remove(path)


def inspect(args):
    result = base_result(args)
    try:
        with open(receipt_path(args), encoding="utf-8") as f:
            ready = json.load(f)
        if ready.get("clientSha256") == result["clientSha256"] and os.path.isdir(ready.get("profileRoot") or ""):
            return ready
    except (OSError, ValueError):
        pass
    return result


def prepare(args):
    result = base_result(args)
    build, client = result["build"], os.path.abspath(args.client)
    number = args.server_build.split(".")[-1]
    header, columns, row = build_info_row(os.path.join(os.path.dirname(os.path.dirname(client)), ".build.info"))
    with open(config_path(args.data_root, result["sourceBuildConfigKey"]), "rb") as f:
        private = f.read().rstrip(b"\n") + ("\nbuild-private = %s %s\n" % (build, args.server_build)).encode()
    private_key = hashlib.md5(private).hexdigest()

    work = os.path.join(args.state, "%s-prepare-%d" % (number, os.getpid()))
    remove_tree(work)
    os.makedirs(os.path.join(work, "data"))
    data = os.path.join(args.data_root, "data")
    names = sorted(n for n in os.listdir(data) if os.path.isfile(os.path.join(data, n)))
    for i, name in enumerate(names):
        progress("Linking game data", 10 + 70 * i // max(len(names), 1), name)
        try:
            os.link(os.path.join(data, name), os.path.join(work, "data", name))
        except OSError:
            shutil.copy2(os.path.join(data, name), os.path.join(work, "data", name))
    progress("Writing the build configuration", 85, private_key)
    for key, source in ((private_key, None), (result["cdnConfigKey"], config_path(args.data_root, result["cdnConfigKey"]))):
        os.makedirs(os.path.dirname(config_path(work, key)), exist_ok=True)
        if source:
            shutil.copyfile(source, config_path(work, key))
        else:
            with open(config_path(work, key), "wb") as f:
                f.write(private)
    derived = os.path.join(args.state, "derived-builds", build)
    remove_tree(derived)
    os.makedirs(os.path.dirname(derived), exist_ok=True)
    os.replace(work, derived)

    progress("Linking the game profile", 95)
    profile = os.path.join(args.state, "profiles", "%s-%s" % (number, private_key[:8]))
    remove_tree(profile)
    os.makedirs(profile)
    game_folder = os.path.dirname(client)
    link_folder(derived, os.path.join(profile, "Data"))
    link_folder(game_folder, os.path.join(profile, os.path.basename(game_folder)))
    row.update({"Active": "1", "Build Key": private_key, "CDN Key": result["cdnConfigKey"], "CDN Path": "tpr/wow", "Version": build})
    with open(os.path.join(profile, ".build.info"), "w", encoding="utf-8", newline="") as f:
        f.write(header + "\n" + "|".join(row.get(c, "") for c in columns) + "\n")

    working = os.path.join(profile, os.path.basename(game_folder))
    result.update({
        "prepared": True, "profileRoot": profile, "workingDirectory": working,
        "launchPath": os.path.join(working, os.path.basename(client)),
        "privateBuildKey": private_key, "privateBuildConfigKey": private_key,
        "privateBuildConfigSha256": hashlib.sha256(private).hexdigest().upper(),
    })
    os.makedirs(os.path.dirname(receipt_path(args)), exist_ok=True)
    with open(receipt_path(args), "w", encoding="utf-8") as f:
        json.dump(result, f)
    return result


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("mode", choices=["inspect", "prepare"])
    parser.add_argument("--client", required=True)
    parser.add_argument("--data-root", required=True)
    parser.add_argument("--state", required=True)
    parser.add_argument("--server-build", required=True)
    args = parser.parse_args()
    try:
        result = {"inspect": inspect, "prepare": prepare}[args.mode](args)
        progress("Done", 100)
    except (OSError, RuntimeError, ValueError) as e:
        result = {"ok": False, "error": str(e), "build": "", "prepared": False,
                  "privateBuildKey": "", "privateBuildConfigKey": "", "privateBuildConfigSha256": "", "cdnConfigKey": ""}
    emit("result", result)


if __name__ == "__main__":
    sys.exit(main())
