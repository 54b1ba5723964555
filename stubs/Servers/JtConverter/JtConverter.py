#!/usr/bin/env python3
"""Stand-in for the JT converter (JtConverter.exe) that JtConversionService runs (tests only).

Called as `JtConverter --input FILE.jt --output FILE.glb --lod fine|medium|coarse --up z|y`. It checks the
80-byte JT header ("Version M.m JT"), reads the rest as little-endian float32 x,y,z vertex triples, keeps
every vertex (fine), every 2nd (medium) or every 4th (coarse), turns Z-up into glTF's Y-up when --up is z,
fans them into triangles and writes a binary glTF (GLB). Prints `progress N` lines; while the file named by
CONVERTER_STANDIN_HOLD exists it waits. A file without the JT header ends with code 2.
"""
import json, os, struct, sys, time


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
    doc = {"asset": {"version": "2.0", "generator": os.path.splitext(os.path.basename(sys.argv[0]))[0] + " stand-in", "extras": extras},
           "scene": 0, "scenes": [{"nodes": [0]}], "nodes": [{"mesh": 0}], "meshes": [{"primitives": [primitive]}],
           "accessors": accessors, "bufferViews": views, "buffers": [{"byteLength": len(binary)}]}
    text = json.dumps(doc, separators=(",", ":")).encode()
    text += b" " * (-len(text) % 4)
    binary += b"\0" * (-len(binary) % 4)
    body = struct.pack("<II", len(text), 0x4E4F534A) + text + struct.pack("<II", len(binary), 0x004E4942) + binary
    return struct.pack("<III", 0x46546C67, 2, 12 + len(body)) + body


def main():
    source, target = arg("--input"), arg("--output")
    lod, up = arg("--lod") or "medium", arg("--up") or "z"
    print("progress 5", flush=True)
    with open(source, "rb") as f:
        data = f.read()
    header = data[:80].split(b"\0")[0].decode("ascii", "replace")
    if len(data) < 80 or not header.startswith("Version ") or " JT" not in header:
        print("not a JT file (no 'Version M.m JT' header)", file=sys.stderr)
        return 2
    payload = data[80:]
    points = [struct.unpack_from("<3f", payload, i) for i in range(0, len(payload) - len(payload) % 12, 12)]
    points = points[::{"fine": 1, "medium": 2, "coarse": 4}.get(lod, 1)]
    if up == "z":
        points = [(x, z, -y) for (x, y, z) in points]
    if not points:
        print("the JT file has no vertices", file=sys.stderr)
        return 3
    return finish(target, points, {"version": header.strip(), "lod": lod, "up": up, "vertices": len(points)})


def finish(target, points, extras):
    """Waits while the CONVERTER_STANDIN_HOLD file exists, then writes the GLB (shared with the STEP stand-in)."""
    hold = os.environ.get("CONVERTER_STANDIN_HOLD")
    deadline = time.time() + 60
    while hold and os.path.exists(hold) and time.time() < deadline:
        print("progress 50", flush=True)
        time.sleep(0.1)
    with open(target, "wb") as f:
        f.write(glb(points, extras))
    print("progress 100", flush=True)
    return 0


if __name__ == "__main__":
    sys.exit(main())
