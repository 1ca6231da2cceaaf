"""Stand-in for the TED Search API of the EU Publications Office (POST api.ted.europa.eu/v3/notices/search), read by
TedClient: evaluates the expert query the client sends (notice-type IN, publication-date range, classification-cpv,
buyer-country, FT words, publication-number), pages the matches and returns the fields asked for, from
data/opportunities/ted.json (dates held as days from today).
"""
import re

import opp_common as c
from serve import Reply

PREFIX = "ted"


def notice(row):
    full = {k: v for k, v in row.items() if k not in ("published", "deadline")}
    full["publication-date"] = c.day(row["published"]).strftime("%Y-%m-%d") + "+01:00"
    if "deadline" in row:
        full["deadline-receipt-tender-date-lot"] = [c.day(row["deadline"]).strftime("%Y-%m-%d") + "+01:00"]
        full["deadline-receipt-tender-time-lot"] = ["12:00:00+01:00"]
    full["links"] = {"xml": {"MUL": "https://ted.europa.eu/en/notice/%s/xml" % row["publication-number"]},
                     "pdf": {"ENG": "https://ted.europa.eu/en/notice/%s/pdf" % row["publication-number"]}}
    return full


def text(value):
    if isinstance(value, dict):
        return " ".join(text(v) for v in value.values())
    if isinstance(value, list):
        return " ".join(text(v) for v in value)
    return str(value)


def accepts(full, query):
    """The notice satisfies every clause of the expert query (joined by AND, as the client builds it)."""
    for m in re.finditer(r"notice-type IN \(([^)]*)\)", query):
        if full["notice-type"] not in m.group(1).split():
            return False
    published = full["publication-date"][:10].replace("-", "")
    for op, value in re.findall(r"publication-date (>=|<=) ([0-9]{8})", query):
        if (op == ">=" and published < value) or (op == "<=" and published > value):
            return False
    m = re.search(r"classification-cpv (?:IN \(([^)]*)\)|= ([0-9*]+))", query)
    if m and not any(code.startswith(term[:-1]) if term.endswith("*") else code == term
                     for term in (m.group(1) or m.group(2)).split() for code in full.get("classification-cpv", [])):
        return False
    m = re.search(r"buyer-country = ([A-Z]{3})", query)
    if m and m.group(1) not in full.get("buyer-country", []):
        return False
    m = re.search(r"publication-number = ([0-9]{1,8}-[0-9]{4})", query)
    if m and full["publication-number"] != m.group(1):
        return False
    m = re.search(r"FT = \(([^)]*)\)", query)
    if m and not c.matches(" ".join(re.findall(r'"([^"]*)"', m.group(1))), text(full)):
        return False
    return True


def handle(req):
    if req.method != "POST" or req.path != "/v3/notices/search":
        return c.error(404, "no such route")
    try:
        body = req.json()
    except ValueError:
        return c.error(400, "the request body is not JSON")
    query, fields = body.get("query"), body.get("fields")
    page, limit = body.get("page", 1), body.get("limit", 10)
    if not isinstance(query, str) or not isinstance(fields, list) or not isinstance(page, int) or not isinstance(limit, int) or not 1 <= limit <= 250 or page < 1:
        return c.error(400, "query, fields, page and limit are required")
    hits = [n for n in map(notice, c.load("ted.json")) if accepts(n, query)]
    if "SORT BY publication-date DESC" in query:
        hits.sort(key=lambda n: n["publication-date"], reverse=True)
    rows = [dict({f: n[f] for f in fields if f in n}, links=n["links"]) for n in c.page(hits, page, limit)]
    return Reply(200, {"notices": rows, "totalNoticeCount": len(hits), "iterationNextToken": None, "timedOut": False})
