"""Stands in for the official exhibitor directories FairLive searches (Search online, Live source status).
The program asks for https://<host><path> as /directories/<host><path>. Every host answers robots.txt.
AGRITECHNICA (digital.agritechnica.com): the landing page, the marketplace page, profiles and
POST /api/v1/search/exhibitors {page, limit, q, full} -> {code, data:{list, total}}; Automechanika
(automechanika.messefrankfurt.com and api.messefrankfurt.com): the exhibitor-search page, profiles and the
exhibitor search API -> {success, result:{hits}}; EIMA (www.eima.it): the catalogue with its company and
product-category selectors, the category lists and the profiles; bauma CHINA (community.b-china.cn): the keyword
search's exhibitor cards and the company profiles; bauma (exhibitors.bauma.de): the directory page.
Exhibitors and their stands come from data/fairs/exhibitors.json, filtered by the query."""
import html
import json
from urllib.parse import parse_qs, quote, urlsplit

from serve import Reply
import fairs_data

PREFIX = "directories"
ROBOTS = "User-agent: *\nDisallow: /account/\nDisallow: /admin/\nAllow: /\n"
AGRI, AUTO, AUTO_API, BAUMA, EIMA = ("digital.agritechnica.com", "automechanika.messefrankfurt.com", "api.messefrankfurt.com",
                                     "exhibitors.bauma.de", "www.eima.it")
CHINA, CHINA_TITLE = "community.b-china.cn", "Official bauma CHINA 2026 Exhibitor Directory"
EIMA_TITLE, EIMA_HEADER = "EIMA International 2026", "EIMA International 2026 · Bologna, 10-14 November"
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


def eima_categories():
    """Product categories of the EIMA listings, numbered in the order first met (the selector's values)."""
    labels = []
    for e, _ in fairs_data.listed("eima-2026"):
        labels += [c for c in e["categories"] if c not in labels]
    return labels


def eima_page(title, body):
    return page(title, '<h1 class="payoff">%s</h1>%s' % (EIMA_HEADER, body))


def eima(req, path, query):
    rows = fairs_data.listed("eima-2026")
    labels = eima_categories()
    if path == "/en/catalogo.php":
        names = "".join('<option value="%s">%s</option>' % (html.escape(urlsplit(l["profile"]).path), html.escape(e["name"])) for e, l in rows)
        products = "".join('<option value="%d">%s</option>' % (n + 1, html.escape(c)) for n, c in enumerate(labels))
        return eima_page(EIMA_TITLE + " - Exhibitors catalogue", '<form><select name="RAGSOC"><option value="">Company</option>%s</select>'
                         '<select name="PRODOTTI"><option value="">Product</option>%s</select></form>' % (names, products))
    if path == "/en/elenco_espositori.php":
        try:
            label = labels[int(query.get("PRODOTTI", ["0"])[0]) - 1]
        except (ValueError, IndexError):
            return not_found()
        links = "".join('<li><a href="%s">%s</a></li>' % (urlsplit(l["profile"]).path, html.escape(e["name"])) for e, l in rows if label in e["categories"])
        return eima_page(EIMA_TITLE + " - " + label, "<ul>%s</ul>" % links)
    for e, l in rows:
        if path == urlsplit(l["profile"]).path:
            info = '<div class="SEinfo">%s<br>%s<br><a href="mailto:%s">%s</a><br><a href="tel:%s">%s</a><br><a href="%s">%s</a></div>' % (
                html.escape(e["address"]), e["country"], e["email"], e["email"], e["phone"], e["phone"], e["website"], e["website"])
            kinds = '<div class="SEtipologia">%s</div>' % "".join('<a href="#">%s</a> ' % html.escape(c) for c in e["categories"])
            places = '<div class="SEposizione">%s</div>' % "".join("<a href=\"#\">%s Stand %s</a> " % (l["hall"], s) for s in l["stands"])
            return page(e["name"] + " - " + EIMA_TITLE, '<link rel="canonical" href="%s"><h1>%s</h1><div class="payoff">%s</div>%s%s<div id="SEazienda">%s</div>%s' % (
                l["profile"], html.escape(e["name"]), EIMA_HEADER, info, kinds, html.escape(e["description"]), places))
    return not_found()


def china(req, path, query):
    rows = fairs_data.listed("bauma-china-2026")
    if path == "/en/exhibitions":
        term = query.get("keyword", [""])[0]
        found = items("bauma-china-2026", term) if term else rows
        if not found:
            return page(CHINA_TITLE, '<div class="online-main"><div class="nodedata">No results available</div></div>')
        cards = "".join('<div class="item"><div class="txtbox"><a href="/en/exhibition/info/%s"><h3>%s</h3><span>Country/Region: %s</span>%s</a></div></div>' % (
            l["info"], html.escape(e["name"]), e["country"],
            "".join('<span class="p luenone"><span class="booth-tag">%s</span><span class="mobile-two">Hall %s.%s</span></span>' % (l["venue"], l["hall"], s) for s in l["stands"]))
            for e, l in found)
        return page(CHINA_TITLE, '<div class="online-main"><div id="onlineCard" class="online-list">%s</div></div>' % cards)
    for e, l in rows:
        if path == "/en/exhibition/info/" + l["info"]:
            tags = "".join('<div class="item-tit">%s</div>' % html.escape(c) for c in e["categories"])
            return page(CHINA_TITLE, '<div class="companyname">%s</div><div class="js-introduction">%s</div>%s' % (
                html.escape(e["name"]), html.escape(e["description"]), tags))
    return not_found()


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
    if host == CHINA:
        return china(req, path, query)
    if host == EIMA:
        return eima(req, path, query)
    if host == BAUMA and path == "/en/":
        return page("bauma 2025 exhibitor directory", "<h1>Exhibitors and brands</h1><p>Search the bauma 2025 exhibitor directory.</p>")
    return not_found()
