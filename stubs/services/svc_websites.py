"""Stands in for the exhibitors' own company websites (FairWebsiteEnrichment: Check website products, Find
contacts). The program asks for https://<host><path> as GET /websites/<host><path>; the pages are
data/fairs/websites/<host>/<name>.html ("/" is index.html, "/products" is products.html)."""
import os
import re

from serve import Reply, data_path

PREFIX = "websites"


def handle(req):
    if req.method not in ("GET", "HEAD"):
        return Reply(405, "<html><body>Method not allowed</body></html>", "text/html; charset=utf-8")
    parts = req.path.lstrip("/").split("/", 1)
    host, page = parts[0].lower(), (parts[1] if len(parts) > 1 else "").strip("/")
    name = page or "index"
    if not re.match(r"^[a-z0-9.-]+$", host) or not re.match(r"^[a-z0-9_-]+$", name):
        return Reply(404, "<html><body>Not found</body></html>", "text/html; charset=utf-8")
    path = data_path("fairs", "websites", host, name + ".html")
    if not os.path.isfile(path):
        return Reply(404, "<html><head><title>Not found</title></head><body>Not found</body></html>", "text/html; charset=utf-8")
    with open(path, encoding="utf-8") as handle:
        return Reply(200, handle.read(), "text/html; charset=utf-8")
