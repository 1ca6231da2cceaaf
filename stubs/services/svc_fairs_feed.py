"""Stands in for the reviewed trade-fair catalogue feed (FairDirectoryCatalog.FeedUrl,
https://brivador.example/downloads/trade-fairs-catalog-v2.json): schema 2, the editions held in
data/fairs/catalog.json, stamped with the current hour; organiser links stay on each series' official hosts."""
import hashlib
import json

from serve import Reply
import fairs_data

PREFIX = "fairs-feed"


def feed():
    data = fairs_data.load("catalog.json")
    at = fairs_data.generated()
    editions = []
    for e in data["editions"]:
        edition = dict(e)
        edition["year"] = str(e["year"])
        edition["verified_utc"] = fairs_data.not_after(e["verified_utc"], at)
        editions.append(edition)
    digest = hashlib.sha256(json.dumps(editions, sort_keys=True).encode("utf-8")).hexdigest()[:12]
    return {"schema_version": "2", "catalog_version": data["catalog"] + "-" + at.strftime("%Y%m%d%H") + "-" + digest,
            "generated_utc": fairs_data.stamp(at), "editions": editions}


def handle(req):
    if req.method not in ("GET", "HEAD") or req.path != "/downloads/trade-fairs-catalog-v2.json":
        return Reply(404, {"error": "not found"})
    return Reply(200, feed())
