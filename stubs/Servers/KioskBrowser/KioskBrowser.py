#!/usr/bin/env python3
"""Stand-in for the kiosk Chromium that ViewerServiceSupervisor launches (tests only).

Started as `python3 KioskBrowser.py <chrome arguments> <url>`: it takes the Chrome flags the
supervisor passes (--kiosk, --user-data-dir=DIR, ..., the service URL last), writes a line to
stderr like Chrome's logging, starts one "renderer" child in its own process group (so a group kill
has two members to end), records what it was given in DIR/kiosk.json and then idles until
DIR/exit appears (exit code read from that file, default 0) or it is killed.
"""
import json
import os
import subprocess
import sys
import time


def main(argv):
    if argv[:1] == ["--renderer-child"]:
        while True:
            time.sleep(1)
    profile = next((a.split("=", 1)[1] for a in argv if a.startswith("--user-data-dir=")), None)
    if profile is None:
        print("kiosk stand-in: --user-data-dir is required", file=sys.stderr)
        return 2
    url = argv[-1] if argv else ""
    sys.stderr.write("[kiosk stand-in] opening %s\n" % url.split("#", 1)[0])
    sys.stderr.flush()
    child = subprocess.Popen([sys.executable, os.path.abspath(__file__), "--renderer-child"])
    os.makedirs(profile, exist_ok=True)
    record = {
        "pid": os.getpid(),
        "pgid": os.getpgid(0),
        "child": child.pid,
        "url": url,
        "args": argv,
        "home": os.environ.get("HOME"),
    }
    temp = os.path.join(profile, "kiosk.json.tmp")
    with open(temp, "w") as f:
        json.dump(record, f)
    os.replace(temp, os.path.join(profile, "kiosk.json"))
    stop = os.path.join(profile, "exit")
    while not os.path.exists(stop):
        time.sleep(0.05)
    try:
        with open(stop) as f:
            code = int(f.read().strip() or "0")
    except ValueError:
        code = 0
    os.remove(stop)
    child.kill()
    child.wait()
    return code


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
