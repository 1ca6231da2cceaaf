"""Stands in for the licence server (LicenseGate.VerifyUrl, LicenseGate.TrialStartUrl).

It holds no licence: every verification and lease renewal (form-encoded protocol, capabilities, device_id,
device_name, key) is refused with a status, an X-KK-Refusal header and the same code in the body, the way
LicenseGate reads a refusal through LicenseHelp.Reasons; every trial start (JSON device_id, version, lang,
email) is refused with a code TrialStart knows. A request the real server would not take gets its own code.
No key, device or date passes.
"""
import re

from serve import Reply

PREFIX = "license"
DEVICE = re.compile(r"\A[0-9a-f]{64}\Z")


def refuse(status, code):
    return Reply(status, code, "text/plain; charset=utf-8", {"X-KK-Refusal": code})


def verify(form):
    if form.get("protocol") != "3":
        return refuse(426, "UNSUPPORTED_PROTOCOL")
    if not DEVICE.match(form.get("device_id", "")) or not form.get("device_name"):
        return refuse(400, "INVALID_DEVICE")
    key = form.get("key", "")
    if not key.startswith("KK1.sub_") or len(key) > 256:
        return refuse(403, "KEY_UNKNOWN")
    # This server issued no key and started no trial, so it knows none of them.
    return refuse(403, "TRIAL_UNKNOWN" if key.startswith("KK1.sub_kktrial") else "KEY_UNKNOWN")


def trial(body):
    if not isinstance(body, dict) or not DEVICE.match(str(body.get("device_id", ""))) or not body.get("version"):
        return Reply(400, {"ok": False, "code": "BAD_REQUEST"})
    # This server issues no trial: to it, every PC has had its one trial already.
    return Reply(409, {"ok": False, "code": "TRIAL_USED"})


def handle(req):
    if req.method != "POST":
        return Reply(405, {"error": "POST only"})
    if req.path == "/api/license/verify":
        return verify(req.form())
    if req.path == "/api/trial/start":
        try:
            return trial(req.json())
        except ValueError:
            return Reply(400, {"ok": False, "code": "BAD_REQUEST"})
    return Reply(404, {"error": "no such path"})
