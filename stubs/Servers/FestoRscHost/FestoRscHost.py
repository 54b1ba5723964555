#!/usr/bin/env python3
# Stand-in for the bundled FestoRscHost program that FestoSelfTest and FestoRscHostClient start: with
# --self-test it checks its own request handling and reports; otherwise it serves the stdio JSON-lines
# protocol, one request {id, op, ...} per line answered by {id, ok, result | error}. Tests copy it to
# Packages/FestoRscHost/FestoRscHost.exe beside the test assembly.
import json
import sys

sessions = {}


def error(type_name, message):
    return {"type": type_name.rsplit(".", 1)[-1], "typeName": type_name, "message": message, "innerErrors": []}


def answer(request):
    op = request.get("op")
    if op == "connect":
        host, port, user = request.get("host"), request.get("port"), request.get("user")
        # A careless host logs the whole request; the client must redact it.
        print("connect %s:%s user=%s password=%s" % (host, port, user, request.get("password")), file=sys.stderr, flush=True)
        if not host or not isinstance(port, int) or not 0 < port < 65536:
            return False, error("System.ArgumentException", "connect needs a host and a port in 1..65535, got %r:%r" % (host, port))
        session = len(sessions) + 1
        sessions[session] = "%s:%d" % (host, port)
        return True, {"session": session, "endpoint": sessions[session], "user": user}
    if op == "echo":
        return True, {k: v for k, v in request.items() if k not in ("id", "op")}
    if op == "shutdown":
        return True, {"sessions": len(sessions)}
    return False, error("System.NotSupportedException", "unknown operation '%s'" % op)


def self_test():
    checks = []
    ok, result = answer({"id": 1, "op": "connect", "host": "127.0.0.1", "port": 41100, "user": "admin", "password": "x"})
    checks.append(("connect request", ok and result["endpoint"] == "127.0.0.1:41100"))
    ok, result = answer({"id": 2, "op": "connect", "host": "", "port": 0})
    checks.append(("invalid connect refused", not ok and result["typeName"] == "System.ArgumentException"))
    ok, _ = answer({"id": 3, "op": "nope"})
    checks.append(("unknown operation refused", not ok))
    line = json.dumps({"id": 4, "ok": True, "result": {"a": [1, "b"]}}, separators=(",", ":"))
    checks.append(("json lines round trip", json.loads(line)["result"]["a"] == [1, "b"]))
    for name, passed in checks:
        print("%-28s %s" % (name, "ok" if passed else "FAILED"))
    failed = sum(1 for _, passed in checks if not passed)
    print("FestoRscHost self-test: %s" % ("ok" if failed == 0 else "%d check(s) failed" % failed))
    return 0 if failed == 0 else 1


def serve():
    for line in sys.stdin:
        line = line.strip()
        if not line:
            continue
        try:
            request = json.loads(line)
        except ValueError:
            print("unreadable request line", file=sys.stderr, flush=True)
            return 3
        if request.get("op") == "exit":
            print("exiting on request with code %s" % request.get("code"), file=sys.stderr, flush=True)
            return int(request.get("code", 1))
        ok, body = answer(request)
        response = {"id": request.get("id"), "ok": ok, ("result" if ok else "error"): body}
        sys.stdout.write(json.dumps(response, separators=(",", ":")) + "\n")
        sys.stdout.flush()
        if request.get("op") == "shutdown":
            return 0
    return 0


if __name__ == "__main__":
    sys.exit(self_test() if "--self-test" in sys.argv[1:] else serve())
