"""Stand-in for the companion service (CompanionClient.cs, CompanionApi.Owner): POST /companion/api/companion/owner
with {op: create|revoke|get|list, requestId, feature: quote|stocktake, ...} and "Authorization: Bearer <licence key>".
It keeps the links each key creates: create stores the sent payload as a record (state "open" for a customer
quote, "active" for a stocktake session, expiring with the payload) and answers with the record, a 64-hex token
and the link <origin>/companion/companion#<token>; a repeated requestId gets the first answer again. get and
list read the records back, revoke needs the record's current version (409 otherwise) and marks it "revoked".
"""
import json
import secrets
import uuid
from datetime import datetime, timezone

from serve import Reply

PREFIX = "companion"
OPEN = {"quote": "open", "stocktake": "active"}
records = {}   # (key, id) -> record
tokens = {}    # (key, id) -> token
answers = {}   # (key, requestId) -> first answer of a write


def now():
    return datetime.now(timezone.utc).strftime("%Y-%m-%dT%H:%M:%S.%fZ")


def expired(record):
    try:
        expiry = datetime.fromisoformat(record["expiresAt"].replace("Z", "+00:00"))
    except (KeyError, ValueError):
        return False
    return expiry.astimezone(timezone.utc) <= datetime.now(timezone.utc)


def view(record):
    if record["state"] in OPEN.values() and expired(record):
        record["state"] = "expired"
    return record


def handle(req):
    if req.method != "POST" or req.path != "/api/companion/owner":
        return Reply(404, {"error": "not_found"})
    auth = req.headers.get("Authorization") or ""
    key = auth[7:] if auth.startswith("Bearer ") else ""
    if not key.strip():
        return Reply(401, {"error": "forbidden"})
    if len(req.body) > 512 * 1024:
        return Reply(413, {"error": "limit"})
    try:
        body = req.json()
    except ValueError:
        return Reply(400, {"error": "invalid"})
    op, feature = body.get("op"), body.get("feature")
    if feature not in OPEN or op not in ("create", "revoke", "get", "list"):
        return Reply(400, {"error": "invalid"})
    if op in ("create", "revoke"):
        try:
            uuid.UUID(str(body.get("requestId")))
        except ValueError:
            return Reply(400, {"error": "invalid"})
        done = answers.get((key, body["requestId"]))
        if done is not None:
            return Reply(200, done)
    if op == "list":
        mine = [view(r) for (k, _), r in records.items() if k == key and r["feature"] == feature]
        limit = max(1, min(int(body.get("limit") or 100), 100))
        start = int(body.get("cursor") or 0)
        answer = {"records": mine[start:start + limit]}
        if start + limit < len(mine):
            answer["nextCursor"] = str(start + limit)
        return Reply(200, answer)
    if op == "create":
        payload = body.get("payload")
        if not isinstance(payload, dict) or not payload:
            return Reply(400, {"error": "invalid"})
        rid = uuid.uuid4().hex
        record = {"id": rid, "feature": feature, "state": OPEN[feature], "version": 1, "payload": payload,
                  "expiresAt": payload.get("expiresAt") or "", "createdAt": now(), "updatedAt": now()}
        if feature == "stocktake":
            record["counts"] = []
        records[(key, rid)] = record
        tokens[(key, rid)] = secrets.token_hex(32)
        answer = {"record": record, "token": tokens[(key, rid)],
                  "url": req.origin + "/" + PREFIX + "/companion#" + tokens[(key, rid)]}
        answers[(key, body["requestId"])] = json.loads(json.dumps(answer))
        return Reply(200, answer)
    record = records.get((key, str(body.get("id"))))
    if record is None or record["feature"] != feature:
        return Reply(404, {"error": "not_found"})
    if op == "get":
        return Reply(200, {"record": view(record)})
    if view(record)["state"] != OPEN[feature] or body.get("version") != record["version"]:
        return Reply(409, {"error": "conflict"})
    record.update(state="revoked", version=record["version"] + 1, updatedAt=now())
    answers[(key, body["requestId"])] = {"record": json.loads(json.dumps(record))}
    return Reply(200, {"record": record})
