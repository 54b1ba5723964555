#!/usr/bin/env python3
"""Stand-in for the STEP converter (StepConverter.exe) that StepConversionService runs (tests only).

Called as `StepConverter --input FILE.stp --output FILE.rvc --lin L --ang A`. It reads the STEP (ISO 10303-21)
text, takes every CARTESIAN_POINT as a vertex, fans them into triangles and writes a binary glTF (GLB) with
those vertices, their bounds and the tessellation values to the output path. Prints `progress N` lines; while
the file named by CONVERTER_STANDIN_HOLD exists it waits (so a test can watch a running job or cancel it).
A file that is not STEP text ends with code 2 and the reason on standard error.
"""
import os, re, sys


# The argument reader and the GLB writer are the JT converter stand-in's.
sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "JtConverter"))
from JtConverter import arg, finish


def main():
    source, target = arg("--input"), arg("--output")
    lin, ang = float(arg("--lin") or 0), float(arg("--ang") or 0)
    print("progress 5", flush=True)
    with open(source, "r", encoding="utf-8", errors="replace") as f:
        text = f.read()
    if not text.lstrip().startswith("ISO-10303-21;"):
        print("not a STEP file (no ISO-10303-21 header)", file=sys.stderr)
        return 2
    number = r"([-+0-9.eE]+)"
    points = [tuple(float(v) for v in m) for m in re.findall(
        r"CARTESIAN_POINT\s*\(\s*'[^']*'\s*,\s*\(\s*" + number + r"\s*,\s*" + number + r"\s*,\s*" + number + r"\s*\)", text)]
    if not points:
        print("the STEP file has no CARTESIAN_POINT", file=sys.stderr)
        return 3
    return finish(target, points, {"lin": lin, "ang": ang, "points": len(points)})


if __name__ == "__main__":
    sys.exit(main())
