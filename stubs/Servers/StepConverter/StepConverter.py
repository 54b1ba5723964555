#!/usr/bin/env python3
"""Stand-in for the STEP converter (StepConverter.exe) that StepConversionService runs (tests only).

Called as `StepConverter --input FILE.stp --output FILE.rvc --lin L --ang A`. It reads the STEP (ISO 10303-21)
text, takes every CARTESIAN_POINT as a vertex, fans them into triangles and writes a binary glTF (GLB) with
those vertices, their bounds and the tessellation values to the output path. Prints `progress N` lines; while
the file named by CONVERTER_STANDIN_HOLD exists it waits (so a test can watch a running job or cancel it).
A file that is not STEP text ends with code 2 and the reason on standard error.
"""
import json, os, re, struct, sys, time


def arg(name):
    args = sys.argv[1:]
    return args[args.index(name) + 1] if name in args else None


def glb(points, extras):
    positions = b"".join(struct.pack("<3f", *p) for p in points)
    indices = b"".join(struct.pack("<3I", 0, i, i + 1) for i in range(1, len(points) - 1))
    binary = positions + indices
    mins = [min(p[k] for p in points) for k in range(3)]
    maxs = [max(p[k] for p in points) for k in range(3)]
    accessors = [{"bufferView": 0, "componentType": 5126, "count": len(points), "type": "VEC3", "min": mins, "max": maxs}]
    views = [{"buffer": 0, "byteOffset": 0, "byteLength": len(positions)}]
    primitive = {"attributes": {"POSITION": 0}, "mode": 0}
    if indices:
        views.append({"buffer": 0, "byteOffset": len(positions), "byteLength": len(indices)})
        accessors.append({"bufferView": 1, "componentType": 5125, "count": len(indices) // 4, "type": "SCALAR"})
        primitive = {"attributes": {"POSITION": 0}, "indices": 1, "mode": 4}
    doc = {"asset": {"version": "2.0", "generator": "StepConverter stand-in", "extras": extras},
           "scene": 0, "scenes": [{"nodes": [0]}], "nodes": [{"mesh": 0}], "meshes": [{"primitives": [primitive]}],
           "accessors": accessors, "bufferViews": views, "buffers": [{"byteLength": len(binary)}]}
    text = json.dumps(doc, separators=(",", ":")).encode()
    text += b" " * (-len(text) % 4)
    binary += b"\0" * (-len(binary) % 4)
    body = struct.pack("<II", len(text), 0x4E4F534A) + text + struct.pack("<II", len(binary), 0x004E4942) + binary
    return struct.pack("<III", 0x46546C67, 2, 12 + len(body)) + body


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
    hold = os.environ.get("CONVERTER_STANDIN_HOLD")
    deadline = time.time() + 60
    while hold and os.path.exists(hold) and time.time() < deadline:
        print("progress 50", flush=True)
        time.sleep(0.1)
    with open(target, "wb") as f:
        f.write(glb(points, {"lin": lin, "ang": ang, "points": len(points)}))
    print("progress 100", flush=True)
    return 0


if __name__ == "__main__":
    sys.exit(main())
