#!/usr/bin/env python3
# Stand-in for the CODESYS 4 command line compiler (c4-cli.exe) that C4CliRunner starts as
# `c4-cli build <project> --output <dir>`. It checks the project's structured-text sources (balanced
# PROGRAM/FUNCTION/VAR blocks), reads the build id stamp and the generated RvModbusMap program, and writes
# the artifact files the runner asks for: Application.ipl (the application image the CODESYS runtime
# stand-in runs: build id, Modbus port, unit and registers), Application.sim.st and Application.crc.
# Errors are printed as "file(line,col): error CODE: text" and end with exit code 1.
import hashlib
import json
import os
import re
import sys
import zlib

APP = "Application.iecapp^"
SKIP = {".codesys-build", ".git", "artefacts"}
OPEN = re.compile(r"^\s*(PROGRAM|FUNCTION_BLOCK|FUNCTION|VAR_GLOBAL|VAR_INPUT|VAR_OUTPUT|VAR)\b", re.I)
CLOSE = re.compile(r"^\s*(END_PROGRAM|END_FUNCTION_BLOCK|END_FUNCTION|END_VAR)\b", re.I)


def sources(project):
    for root, dirs, files in os.walk(project):
        dirs[:] = sorted(d for d in dirs if d not in SKIP)
        for name in sorted(files):
            if name.lower().endswith((".st", ".gvl")):
                yield os.path.join(root, name)


def check(path, rel):
    """Unbalanced blocks are compile errors at the line of the opener (or the stray END_)."""
    errors, stack = [], []
    with open(path, encoding="utf-8-sig") as f:
        for number, line in enumerate(f, 1):
            opener, closer = OPEN.match(line), CLOSE.match(line)
            if opener:
                stack.append((opener.group(1).upper(), number, opener.start(1) + 1))
            elif closer:
                if not stack:
                    errors.append("%s(%d,%d): error C0031: %s without an open block" % (rel, number, closer.start(1) + 1, closer.group(1).upper()))
                    continue
                kind, _, _ = stack.pop()
                expected = "END_VAR" if kind.startswith("VAR") else "END_" + kind
                if closer.group(1).upper() != expected:
                    errors.append("%s(%d,%d): error C0032: %s closes %s" % (rel, number, closer.start(1) + 1, closer.group(1).upper(), kind))
    for kind, number, col in stack:
        errors.append("%s(%d,%d): error C0033: %s is not closed" % (rel, number, col, kind))
    return errors


def main(argv):
    if len(argv) != 4 or argv[0] != "build" or argv[2] != "--output":
        print("usage: c4-cli build <project> --output <dir>", file=sys.stderr)
        return 2
    project, output = os.path.abspath(argv[1]), os.path.abspath(argv[3])
    print("c4-cli: building %s" % project)
    errors, texts = [], {}
    for path in sources(project):
        rel = os.path.relpath(path, project).replace(os.sep, "/")
        errors += check(path, rel)
        with open(path, encoding="utf-8-sig") as f:
            texts[rel] = f.read()
    stamp_path = os.path.join(project, APP, "PlcLogic.exe")
    stamp = open(stamp_path, encoding="utf-8").read() if os.path.exists(stamp_path) else ""
    build = re.search(r"wRegressionTestIdentifier\s*:=\s*(\d+)", stamp)
    if not build:
        errors.append("%s/PlcLogic.exe(1,1): error C4001: no build identifier stamp" % APP)
    registers = {}
    for rel, text in texts.items():
        for array, index, field in re.findall(r"([\w.]+)\[(\d+)\]\s*:=\s*GVL_RvBuild\.(wBuildId|wCount)\s*;", text):
            variable = array.split(".")[-1]
            low = [re.search(r"\b%s\s*:\s*ARRAY\s*\[\s*(-?\d+)\s*\.\." % re.escape(variable), t, re.I) for t in texts.values()]
            low = [int(m.group(1)) for m in low if m]
            if not low:
                errors.append("%s(1,1): error C0046: identifier '%s' not defined" % (rel, array))
                continue
            registers[field] = int(index) - low[0]
    if "wBuildId" not in registers or "wCount" not in registers:
        errors.append("%s/RvModbusMap.prg.st(1,1): error C4002: the build id registers are not mapped" % APP)
    if errors:
        for e in errors:
            print(e)
        print("Build failed: %d errors" % len(errors))
        return 1
    with open(os.path.join(project, "Devices", "ModbusTCP_Server_Device.device.json"), encoding="utf-8-sig") as f:
        device = json.load(f)["Device"]
    with open(os.path.join(project, "rv-interface.json"), encoding="utf-8-sig") as f:
        interface = json.load(f)
    image = {
        "format": "c4-standin-ipl/1",
        "buildId": int(build.group(1)),
        "deviceVersion": device.get("version"),
        "port": device["configuration"]["connection"]["port"],
        "unitId": interface["unitId"],
        "buildIdRegister": registers["wBuildId"],
        "counterRegister": registers["wCount"],
        "sources": {rel: hashlib.sha256(text.encode("utf-8")).hexdigest() for rel, text in sorted(texts.items())},
    }
    os.makedirs(output, exist_ok=True)
    ipl = (json.dumps(image, indent=2) + "\n").encode("utf-8")
    with open(os.path.join(output, "Application.ipl"), "wb") as f:
        f.write(ipl)
    with open(os.path.join(output, "Application.sim.st"), "w", encoding="utf-8") as f:
        for rel, text in sorted(texts.items()):
            f.write("(* %s *)\n%s\n" % (rel, text))
    with open(os.path.join(output, "Application.crc"), "w", encoding="utf-8") as f:
        f.write("%08X\n" % (zlib.crc32(ipl) & 0xFFFFFFFF))
    print("Build succeeded: build id %d, 0 errors" % image["buildId"])
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
