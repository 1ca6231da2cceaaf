"""Stands in for the official exhibitor directories FairLive searches (Search online, Live source status).
The program asks for https://<host><path> as /directories/<host><path>. Every host answers robots.txt.
AGRITECHNICA (digital.agritechnica.com): the landing page, the marketplace page, profiles and
POST /api/v1/search/exhibitors {page, limit, q, full} -> {code, data:{list, total}}; Automechanika
(automechanika.messefrankfurt.com and api.messefrankfurt.com): the exhibitor-search page, profiles and the
exhibitor search API -> {success, result:{hits}}; bauma (exhibitors.bauma.de): the directory page.
Exhibitors and their stands come from data/fairs/exhibitors.json, filtered by the query."""
import html
import json
from urllib.parse import parse_qs, quote, urlsplit

from serve import Reply
import fairs_data

PREFIX = "directories"
ROBOTS = "User-agent: *\nDisallow: /account/\nDisallow: /admin/\nAllow: /\n"
AGRI, AUTO, AUTO_API, BAUMA = ("digital.agritechnica.com", "automechanika.messefrankfurt.com", "api.messefrankfurt.com",
                               "exhibitors.bauma.de")
AUTO_SEARCH = "/service/esb_api/exhibitor-service/api/2.1/public/exhibitor/search"
PAGE = "text/html; charset=utf-8"


def page(title, body):
    return Reply(200, "<!DOCTYPE html><html><head><title>%s</title></head><body>%s</body></html>" % (html.escape(title), body), PAGE)


def not_found():
    return Reply(404, "<html><head><title>Not found</title></head><body>Not found</body></html>", PAGE)


def items(edition, term):
    return [(e, l) for e, l in fairs_data.listed(edition) if fairs_data.matches(e, term)]


def agritechnica(req, path, query):
    rows = fairs_data.listed("agritechnica-2025")
    if path == "/" and req.method == "GET":
        return page("AGRITECHNICA 2025", "<h1>AGRITECHNICA 2025</h1><p>Digital marketplace: exhibitors and products.</p>")
    if path == "/marketplace/exhibitors" and req.method == "GET":
        term = query.get("q", [""])[0]
        found = items("agritechnica-2025", term) if term else rows
        links = "".join('<li><a href="/exhibitor/%s">%s</a></li>' % (l["slug"], html.escape(e["name"])) for e, l in found)
        return page("Exhibitors - AGRITECHNICA 2025", "<h1>Exhibitors</h1><ul>%s</ul>" % links)
    if path.startswith("/exhibitor/") and req.method == "GET":
        for e, l in rows:
            if path.rstrip("/") == "/exhibitor/" + l["slug"]:
                return page(e["name"] + " - AGRITECHNICA 2025", "<h1>%s</h1><p>%s</p><p>%s, stands %s</p>" % (
                    html.escape(e["name"]), html.escape(e["description"]), l["hall"], ", ".join(l["stands"])))
        return not_found()
    if path == "/api/v1/search/exhibitors":
        if req.method != "POST" or "application/json" not in (req.headers.get("Content-Type") or ""):
            return Reply(405, {"code": 405, "message": "POST application/json"})
        try:
            body = req.json()
            number, limit, term = int(body.get("page", 1)), int(body.get("limit", 10)), str(body.get("q", ""))
        except (ValueError, TypeError):
            return Reply(200, {"code": 400, "message": "bad request"})
        if number < 1 or limit < 1 or limit > 50:
            return Reply(200, {"code": 400, "message": "bad paging"})
        found = items("agritechnica-2025", term)
        chosen = found[(number - 1) * limit:number * limit]
        listing = [{"id": e["id"], "name": e["name"], "country": e["country"], "url": {"pathname": "/exhibitor/" + l["slug"]},
                    "categories": [{"name": c} for c in e["categories"]],
                    "stands": [{"hall": l["hall"], "section": "", "stands": [{"name": s} for s in l["stands"]]}]}
                   for e, l in chosen]
        return Reply(200, {"code": 200, "data": {"list": listing, "total": len(found)}})
    return not_found()


def automechanika(req, path, query):
    if path == "/frankfurt/en/exhibitor-search.html":
        term = query.get("q", [""])[0]
        found = items("automechanika-2026", term) if term else fairs_data.listed("automechanika-2026")
        links = "".join('<li><a href="/frankfurt/en/exhibitor-search.detail.html/%s.html">%s</a></li>' % (l["rewrite"], html.escape(e["name"])) for e, l in found)
        return page("Exhibitor search - Automechanika Frankfurt", "<h1>Exhibitors &amp; products 2026</h1><ul>%s</ul>" % links)
    if path == "/frankfurt/en.html":
        return page("Automechanika Frankfurt", "<h1>Automechanika Frankfurt</h1><p>The next edition: 2028.</p>")
    for e, l in fairs_data.listed("automechanika-2026"):
        if path == "/frankfurt/en/exhibitor-search.detail.html/%s.html" % l["rewrite"]:
            return page(e["name"] + " - Automechanika Frankfurt", "<h1>%s</h1><p>Hall %s, stand %s</p>" % (html.escape(e["name"]), l["hall"], ", ".join(l["stands"])))
    return not_found()


def automechanika_api(req, path, query):
    if path != AUTO_SEARCH or req.method != "GET":
        return Reply(404, {"success": False, "message": "not found"})
    arg = lambda name, default: query.get(name, [default])[0]
    if arg("findEventVariable", "") != "AUTOMECHANIKA":
        return Reply(200, {"success": True, "result": {"hits": [], "metaData": {"hitsTotal": 0}}})
    try:
        number, size = int(arg("pageNumber", "1")), int(arg("pageSize", "25"))
    except ValueError:
        return Reply(400, {"success": False, "message": "bad paging"})
    found = items("automechanika-2026", arg("q", ""))
    hits = [{"exhibitor": {"name": e["name"], "rewriteId": l["rewrite"],
                           "company": {"address": {"country": {"label": e["country"]}}},
                           "exhibition": {"startdate": "2026-09-08T00:00:00+02:00", "enddate": "2026-09-12T00:00:00+02:00",
                                          "exhibitionHall": [{"name": l["hall"], "stand": [{"name": s, "boothType": "stand"} for s in l["stands"]]}]}}}
            for e, l in found[(number - 1) * size:number * size]]
    return Reply(200, {"success": True, "result": {"hits": hits, "metaData": {"hitsTotal": len(found)}}})


def handle(req):
    parts = req.path.lstrip("/").split("/", 1)
    host = parts[0].lower()
    split = urlsplit("/" + (parts[1] if len(parts) > 1 else ""))
    path, query = split.path, req.query
    if path == "/robots.txt":
        return Reply(200, ROBOTS, "text/plain; charset=utf-8")
    if host == AGRI:
        return agritechnica(req, path, query)
    if host == AUTO:
        return automechanika(req, path, query)
    if host == AUTO_API:
        return automechanika_api(req, path, query)
    if host == BAUMA and path == "/en/":
        return page("bauma 2025 exhibitor directory", "<h1>Exhibitors and brands</h1><p>Search the bauma 2025 exhibitor directory.</p>")
    return not_found()
