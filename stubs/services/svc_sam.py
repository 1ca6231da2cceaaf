"""Stand-in for SAM.gov's Get Opportunities Public API v2 (api.sam.gov/opportunities/v2/search), read by SamClient:
filters data/opportunities/sam.json by posted dates, notice type, title, state, PSC, NAICS, solicitation number and
notice id, pages by limit and offset (a page index), and refuses a request without api_key as the service does.
"""
import datetime

import opp_common as c
from serve import Reply

PREFIX = "sam"


def row(n):
    view = "https://sam.gov/opp/%s/view" % n["noticeId"]
    out = {"noticeId": n["noticeId"], "title": n["title"], "solicitationNumber": n["solicitationNumber"], "fullParentPathName": n["agency"],
           "fullParentPathCode": n["agencyCode"], "postedDate": c.day(n["posted"]).strftime("%Y-%m-%d"), "type": n["type"], "baseType": n["type"],
           "archiveType": "autocustom", "archiveDate": c.day(n.get("deadline", 30) + 15).strftime("%Y-%m-%d"), "typeOfSetAsideDescription": n.get("setAsideDescription"),
           "typeOfSetAside": n.get("setAside"), "responseDeadLine": c.stamp(n["deadline"], "%Y-%m-%dT%H:%M:%S-05:00", 16) if "deadline" in n else None,
           "naicsCode": n["naicsCode"], "classificationCode": n["classificationCode"], "active": "Yes", "organizationType": "OFFICE",
           "placeOfPerformance": {"state": {"code": n["state"]}}, "description": "https://api.sam.gov/prod/opportunities/v1/noticedesc?noticeid=" + n["noticeId"],
           "uiLink": view, "links": [{"rel": "self", "href": "https://api.sam.gov/prod/opportunities/v2/search?noticeid=" + n["noticeId"] + "&limit=1"}],
           "resourceLinks": None}
    if "award" in n:
        out["award"] = dict(n["award"], date=c.day(n["award"]["date"]).strftime("%Y-%m-%d"))
    return out


def handle(req):
    if req.path != "/opportunities/v2/search":
        return c.error(404, "no such route")
    if not req.arg("api_key"):
        return Reply(403, {"error": {"code": "API_KEY_MISSING", "message": "No api_key was supplied. Get one at https://api.data.gov:443"}})
    start, until = c.parse_day(req.arg("postedFrom"), "%m/%d/%Y"), c.parse_day(req.arg("postedTo"), "%m/%d/%Y")
    if start is None or until is None or (until - start) > datetime.timedelta(days=366):
        return Reply(400, {"errorCode": "400", "errorMessage": "PostedFrom and PostedTo are mandatory and must be at most 1 year apart (MM/dd/yyyy)"})
    limit, offset = c.integer(req.arg("limit"), 1, 0, 1000), c.integer(req.arg("offset"), 0, 0)
    types = set((req.arg("ptype") or "").split(",")) - {""}
    hits = [n for n in c.load("sam.json") if start <= c.day(n["posted"]) <= until
            and (not types or n["ptype"] in types)
            and c.matches(req.arg("title"), n["title"])
            and req.arg("state", n["state"]).upper() == n["state"]
            and req.arg("ccode", n["classificationCode"]) == n["classificationCode"]
            and req.arg("ncode", n["naicsCode"]) == n["naicsCode"]
            and req.arg("solnum", n["solicitationNumber"]).lower() == n["solicitationNumber"].lower()
            and req.arg("noticeid", n["noticeId"]).lower() == n["noticeId"]]
    hits.sort(key=lambda n: n["posted"], reverse=True)
    return Reply(200, {"totalRecords": len(hits), "limit": limit, "offset": offset,
                       "opportunitiesData": [row(n) for n in c.page(hits, offset + 1, limit)], "links": []})
