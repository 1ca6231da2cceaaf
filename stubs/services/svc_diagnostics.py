"""Stands in for the desktop diagnostics service (DesktopDiagnostics: POST <base>/api/desktop/diagnostics with a
crash or usage packet, GET <base>/api/desktop/diagnostics/status).

It keeps every well-formed packet it is sent (204 No Content, the only answer the program counts as delivered)
and lists them on GET <base>/api/desktop/diagnostics, one JSON packet a line; the status is "open".
"""
import json

from serve import Reply

PREFIX = "diagnostics"
KEPT = []


def handle(req):
    if req.path == "/api/desktop/diagnostics/status" and req.method == "GET":
        return Reply(200, "open", "text/plain")
    if req.path != "/api/desktop/diagnostics":
        return Reply(404, {"error": "no such path"})
    if req.method == "GET":
        return Reply(200, "".join(p + "\n" for p in KEPT), "text/plain; charset=utf-8")
    try:
        packet = json.loads(req.body.decode("ascii"))
    except ValueError:
        return Reply(400, {"error": "not a packet"})
    if not isinstance(packet, list) or len(packet) < 2 or packet[0] != 1 or packet[1] not in ("crash", "trial"):
        return Reply(400, {"error": "not a packet"})
    KEPT.append(req.body.decode("ascii"))
    return Reply(204, b"")
