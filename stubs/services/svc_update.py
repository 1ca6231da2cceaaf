"""Stands in for the application release service (ApplicationUpdateMonitor.ReleaseUrl, GET <base>/api/app/latest).

It answers {"version", "url"} of the newest release listed in data/update/releases.tsv, as the monitor reads it.
"""
from serve import Reply, data_path

PREFIX = "update"


def releases():
    with open(data_path("update", "releases.tsv"), encoding="utf-8") as f:
        return [line.rstrip("\n").split("\t") for line in f if line.strip() and not line.startswith("#")]


def handle(req):
    if req.path != "/api/app/latest":
        return Reply(404, {"error": "no such path"})
    if req.method != "GET":
        return Reply(405, {"error": "GET only"})
    version, url = max(releases(), key=lambda r: tuple(int(x) for x in r[0].split(".")))
    return Reply(200, {"version": version, "url": url})
