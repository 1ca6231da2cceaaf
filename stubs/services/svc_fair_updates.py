"""Stands in for a licensed Trade Fairs update feed and its edition-discovery feed (FairUpdates.Check and
Discover; the user enters the addresses in Advanced sources: <stand-in>/fair-updates/manifest.json and
<stand-in>/fair-updates/discovery.json). The manifest lists each edition of data/fairs/updates.json with its
data file (normalized exhibitor JSON built from data/fairs/exhibitors.json), SHA-256 and record count."""
import hashlib
import json

from serve import Reply
import fairs_data

PREFIX = "fair-updates"
IDENTITY = ("id", "fair", "year", "country", "city", "start_date", "end_date", "directory_url")


def data_text(edition, at):
    verified = fairs_data.not_after(edition["verified_utc"], at)
    rows = []
    for exhibitor, listing in fairs_data.listed(edition["id"]):
        rows.append({"source_id": exhibitor["id"], "company_id": exhibitor["id"], "name": exhibitor["name"],
                     "country": exhibitor["country"], "website": exhibitor["website"], "email": exhibitor["email"],
                     "phone": exhibitor["phone"], "address": exhibitor["address"], "categories": exhibitor["categories"],
                     "description": exhibitor["description"], "profile_url": listing["profile"], "source_url": listing["profile"],
                     "verified_utc": verified, "attendance": "listed", "brands": exhibitor["brands"],
                     "hall": listing["hall"], "stand": listing["stands"][0]})
    envelope = {"schema_version": "1", "edition": {k: edition[k] for k in ("id", "year", "fair", "start_date", "end_date", "directory_url")},
                "completeness": "partial", "exhibitors": rows}
    return json.dumps(envelope, indent=1, ensure_ascii=False), len(rows)


def manifest(req, at):
    editions = []
    for edition in fairs_data.load("updates.json")["editions"]:
        text, count = data_text(edition, at)
        entry = {k: edition[k] for k in IDENTITY}
        entry.update({"verified_utc": fairs_data.not_after(edition["verified_utc"], at),
                      "data_url": req.origin + "/" + PREFIX + "/data/" + edition["id"] + ".json",
                      "sha256": hashlib.sha256(text.encode("utf-8")).hexdigest(), "format": "json",
                      "record_count": str(count), "complete": False})
        editions.append(entry)
    return {"schema_version": "1", "generated_utc": fairs_data.stamp(at), "editions": editions}


def handle(req):
    if req.method not in ("GET", "HEAD"):
        return Reply(405, {"error": "read only"})
    at = fairs_data.generated()
    data = fairs_data.load("updates.json")
    if req.path == "/manifest.json":
        return Reply(200, manifest(req, at))
    if req.path == "/discovery.json":
        editions = [dict(e, verified_utc=fairs_data.not_after(e["verified_utc"], at)) for e in data["discovery"]]
        return Reply(200, {"schema_version": "1", "generated_utc": fairs_data.stamp(at), "editions": editions})
    if req.path.startswith("/data/") and req.path.endswith(".json"):
        wanted = req.path[len("/data/"):-len(".json")]
        for edition in data["editions"]:
            if edition["id"] == wanted:
                return Reply(200, data_text(edition, at)[0])
    return Reply(404, {"error": "not found"})
