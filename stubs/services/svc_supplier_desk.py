"""Stand-in for Supplier Desk (SupplierDeskApi.cs): POST /supplier-desk/api/supplier-desk/{buyer|supplier|join}
with JSON {op, requestId, ..., clientSchema: 2}. The buyer authenticates with "Bearer <licence key>" and sees only
the enquiries of that key; join takes {code} and hands out a supplier session, which the supplier then sends as
its Bearer value. It keeps enquiries (with every published revision), invitations (code, messages, quotes, drafts)
and sessions, so a buyer saves, publishes and invites, a supplier joins with the code, drafts and submits a quote,
and the buyer sees it. Failures use the statuses the client names: 409 changed version or state, 401/403 no or
revoked access, 413 too large, 429 too many requests, 400 data it cannot accept (404 unknown enquiry).
"""
import copy
import re
import secrets
import time
import uuid
from datetime import datetime, timedelta, timezone

from serve import Reply

PREFIX = "supplier-desk"
LINK = "https://supplier-desk.example/join#"  # the public page a supplier opens; the code follows the mark
BUYER_OPS = {"get", "list", "save", "publish", "invite", "revoke", "reissue", "close", "archive", "select", "message", "timezone"}
SUPPLIER_OPS = {"get", "draft", "submit", "message", "timezone"}
SHARED = ("title", "company", "contact", "destination", "deadline", "notes", "lines", "businessProfile")
DECIMAL = re.compile(r"(?:0|[1-9][0-9]{0,11})(?:\.[0-9]{1,6})?")
enquiries = {}  # id -> enquiry (with "_owner")
invitations = {}  # id -> invitation
sessions = {}  # session -> invitation id
answers = {}  # (side, credential, requestId) -> first answer of a write
calls = {}  # credential -> recent call times (rate limit)


class Refusal(Exception):
    def __init__(self, status, code):
        super().__init__(code)
        self.status, self.code = status, code


def stamp(dt=None):
    return (dt or datetime.now(timezone.utc)).strftime("%Y-%m-%dT%H:%M:%S.%f")[:-3] + "Z"


def need(condition, status=400, code="invalid"):
    if not condition:
        raise Refusal(status, code)


def decimal_text(value):
    need(isinstance(value, str) and DECIMAL.fullmatch(value) is not None)
    return float(value)


def check_lines(lines):
    need(isinstance(lines, list))
    need(len(lines) <= 500, 413, "limit")
    for line in lines:
        need(isinstance(line, dict) and str(line.get("reference", "")).strip() != "")
        need(decimal_text(line.get("quantity")) > 0)


def quote_total(quote):
    """Sum of quantity x price when every requested line has exactly one priced offer, else "" (to choose)."""
    total = 0.0
    for group in quote.get("lines") or []:
        offers = group.get("offers") or []
        if len(offers) != 1 or not offers[0].get("unitPrice"):
            return ""
        total += decimal_text(offers[0]["quantity"]) * decimal_text(offers[0]["unitPrice"])
    return "%.2f" % total if quote.get("lines") else ""


def check_quote(quote, enquiry):
    need(isinstance(quote, dict) and str(quote.get("schemaVersion")) == "2")
    need(re.fullmatch(r"[A-Z]{3}", quote.get("currency") or "") is not None)
    wanted = {line["id"] for line in enquiry["lines"]}
    groups = quote.get("lines") or []
    need(len(groups) <= 500, 413, "limit")
    need({g.get("lineId") for g in groups} <= wanted)
    need(any(g.get("offers") for g in groups))
    for group in groups:
        need(len(group.get("offers") or []) <= 16, 413, "limit")
        for offer in group.get("offers") or []:
            need(str(offer.get("offerId", "")) != "" and str(offer.get("unit", "")).strip() != "")
            need(decimal_text(offer.get("quantity")) > 0)
            if offer.get("unitPrice"):
                decimal_text(offer["unitPrice"])


def shared_view(enquiry):
    """What a supplier sees: the published revision, never the buyer's working draft."""
    published = enquiry["revisions"][-1] if enquiry["revisions"] else {}
    view = {k: copy.deepcopy(published[k]) for k in SHARED if k in published}
    view.update(id=enquiry["id"], state=enquiry["state"], publicNumber=enquiry["publicNumber"],
                publishedRevision=enquiry["publishedRevision"], revisions=copy.deepcopy(enquiry["revisions"]))
    if "buyerTimeZone" in enquiry:
        view["buyerTimeZone"] = enquiry["buyerTimeZone"]
    return view


def invitation_view(inv):
    state = inv["state"]
    if state == "active" and inv["expiresAt"] <= stamp():
        state = "expired"
    view = {k: copy.deepcopy(v) for k, v in inv.items() if not k.startswith("_") and k != "draft"}
    view["state"] = state
    return view


def buyer_view(enquiry):
    view = {k: copy.deepcopy(v) for k, v in enquiry.items() if not k.startswith("_")}
    view["invitations"] = [invitation_view(invitations[i]) for i in enquiry["_invitations"]]
    return view


def supplier_view(inv):
    enquiry = enquiries[inv["enquiryId"]]
    open_ = inv["state"] == "active" and enquiry["state"] == "open" and inv["expiresAt"] > stamp()
    view = {"invitationId": inv["id"], "version": inv["version"], "canWrite": open_, "supplierLabel": inv["supplierLabel"],
            "enquiry": shared_view(enquiry), "quotes": copy.deepcopy(inv["quotes"]),
            "messages": copy.deepcopy(inv["messages"]), "capabilities": {"timeZones": True}}
    if inv.get("draft"):
        view["draft"] = copy.deepcopy(inv["draft"])
    if "supplierTimeZone" in inv:
        view["supplierTimeZone"] = inv["supplierTimeZone"]
    return view


def new_code(inv):
    inv["_code"] = secrets.token_urlsafe(18)
    for session in [s for s, i in sessions.items() if i == inv["id"]]:
        del sessions[session]  # a new code ends the sessions the old one opened
    return {"invitationId": inv["id"], "code": inv["_code"], "link": LINK + inv["_code"]}


def touch(enquiry):
    enquiry["version"] += 1
    enquiry["updatedAt"] = stamp()


def buyer(key, body):
    op = body.get("op")
    need(op in BUYER_OPS)
    if op == "list":
        mine = sorted((e for e in enquiries.values() if e["_owner"] == key), key=lambda e: e["updatedAt"], reverse=True)
        limit = max(1, min(int(body.get("limit") or 100), 100))
        start = int(body.get("cursor") or 0)
        page = [{k: copy.deepcopy(e[k]) for k in ("id", "title", "state", "version", "publicNumber", "publishedRevision", "deadline", "updatedAt")}
                for e in mine[start:start + limit]]
        return {"enquiries": page, "nextCursor": str(start + limit) if start + limit < len(mine) else ""}
    if op == "save" and not body.get("id"):
        need(body.get("version") == 0, 409, "conflict")
        enquiry = {"id": uuid.uuid4().hex, "_owner": key, "_invitations": [], "state": "draft", "version": 0, "revision": 0,
                   "publishedRevision": 0, "publicNumber": "SD-%06d" % (len(enquiries) + 1), "revisions": [],
                   "createdAt": stamp(), "updatedAt": stamp()}
    else:
        enquiry = enquiries.get(str(body.get("id")))
        need(enquiry is not None, 404, "not_found")
        need(enquiry["_owner"] == key, 403, "forbidden")
        if op == "get":
            return {"enquiry": buyer_view(enquiry), "capabilities": {"timeZones": True}}
        need(body.get("version") == enquiry["version"], 409, "conflict")
    answer = {}
    if op in ("save", "publish", "invite", "reissue", "select", "message"):
        need(enquiry["state"] in (("draft", "open") if op in ("save", "publish") else ("open",)), 409, "conflict")
    if op == "save":
        sent = body.get("enquiry")
        need(isinstance(sent, dict) and str(sent.get("title", "")).strip() != "")
        check_lines(sent.get("lines"))
        for field in SHARED:
            if field in sent:
                enquiry[field] = copy.deepcopy(sent[field])
        for line in enquiry["lines"]:
            line["id"] = line.get("id") or uuid.uuid4().hex
        enquiry["revision"] = enquiry["publishedRevision"] + 1
        enquiries[enquiry["id"]] = enquiry
    elif op == "publish":
        need(enquiry.get("lines"))
        enquiry["publishedRevision"] = enquiry["revision"] = len(enquiry["revisions"]) + 1
        enquiry["revisions"].append(dict({k: copy.deepcopy(enquiry[k]) for k in SHARED if k in enquiry},
                                         revision=enquiry["publishedRevision"], publishedAt=stamp()))
        enquiry["state"] = "open"
    elif op == "invite":
        label = str(body.get("supplierLabel", "")).strip()
        need(0 < len(label) <= 160)
        inv = {"id": uuid.uuid4().hex, "enquiryId": enquiry["id"], "supplierLabel": label, "state": "active", "version": 1,
               "expiresAt": stamp(datetime.now(timezone.utc) + timedelta(days=30)), "messages": [], "quotes": []}
        invitations[inv["id"]] = inv
        enquiry["_invitations"].append(inv["id"])
        answer = new_code(inv)
    elif op in ("revoke", "reissue", "message", "select"):
        inv = invitations.get(str(body.get("invitationId")))
        need(inv is not None and inv["enquiryId"] == enquiry["id"])
        if op == "revoke":
            inv["state"] = "revoked"
            for session in [s for s, i in sessions.items() if i == inv["id"]]:
                del sessions[session]
        elif op == "reissue":
            need(inv["state"] in ("active", "revoked"), 409, "conflict")
            inv.update(state="active", expiresAt=stamp(datetime.now(timezone.utc) + timedelta(days=30)))
            answer = new_code(inv)
        elif op == "message":
            text = str(body.get("text", "")).strip()
            need(text != "")
            need(len(text) <= 4000, 413, "limit")
            inv["messages"].append({"author": "Buyer", "text": text, "createdAt": stamp()})
        else:
            quote = next((q for q in inv["quotes"] if q["revision"] == body.get("quoteRevision")), None)
            need(quote is not None, 409, "conflict")
            offers = {(g.get("lineId"), o.get("offerId")): o for g in quote["lines"] for o in g.get("offers") or []}
            choices = body.get("choices") or []
            need(choices and all((c.get("lineId"), c.get("offerId")) in offers for c in choices))
            chosen = [offers[(c["lineId"], c["offerId"])] for c in choices]
            total = sum(decimal_text(o["quantity"]) * decimal_text(o["unitPrice"]) for o in chosen if o.get("unitPrice"))
            complete = len(chosen) == len(enquiry["lines"]) and all(o.get("unitPrice") for o in chosen)
            enquiry["selection"] = {"invitationId": inv["id"], "quoteRevision": quote["revision"], "choices": copy.deepcopy(choices),
                                    "selectedTotal": "%.2f %s" % (total, quote["currency"]), "selectionComplete": complete}
    elif op == "close":
        need(enquiry["state"] == "open", 409, "conflict")
        enquiry["state"] = "closed"
    elif op == "archive":
        need(enquiry["state"] in ("closed", "draft"), 409, "conflict")
        enquiry["state"] = "archived"
    if isinstance(body.get("timeZone"), dict):
        enquiry["buyerTimeZone"] = body["timeZone"]
    else:
        need(op != "timezone")
    touch(enquiry)
    answer.update(enquiry=buyer_view(enquiry), capabilities={"timeZones": True})
    return answer


def join(body):
    code = str(body.get("code", "")).strip()
    inv = next((i for i in invitations.values() if i.get("_code") and secrets.compare_digest(i["_code"], code)), None)
    need(inv is not None, 403, "forbidden")
    need(inv["state"] == "active" and inv["expiresAt"] > stamp(), 403, "forbidden")
    need(enquiries[inv["enquiryId"]]["state"] == "open", 403, "forbidden")
    session = secrets.token_urlsafe(32)
    sessions[session] = inv["id"]
    return dict(supplier_view(inv), session=session)


def supplier(key, body):
    op = body.get("op")
    need(op in SUPPLIER_OPS)
    inv = invitations.get(sessions.get(key, ""))
    need(inv is not None, 403, "forbidden")
    if op == "get":
        return supplier_view(inv)
    view = supplier_view(inv)
    need(view["canWrite"], 403, "forbidden")
    need(body.get("version") == inv["version"], 409, "conflict")
    enquiry = enquiries[inv["enquiryId"]]
    if op in ("draft", "submit"):
        need(body.get("enquiryRevision") == enquiry["publishedRevision"], 409, "conflict")
        quote = body.get("quote")
        need(isinstance(quote, dict))
        if op == "draft":
            inv["draft"] = copy.deepcopy(quote)
        else:
            check_quote(quote, enquiry["revisions"][-1])
            quote = copy.deepcopy(quote)
            quote.update(revision=len(inv["quotes"]) + 1, enquiryRevision=enquiry["publishedRevision"], submittedAt=stamp())
            if quote_total(quote):
                quote["total"] = quote_total(quote)
            inv["quotes"].append(quote)
            inv.pop("draft", None)
    elif op == "message":
        text = str(body.get("text", "")).strip()
        need(text != "")
        need(len(text) <= 4000, 413, "limit")
        inv["messages"].append({"author": inv["supplierLabel"], "text": text, "createdAt": stamp()})
    if "timeZone" in body and isinstance(body["timeZone"], dict):
        inv["supplierTimeZone"] = body["timeZone"]
    else:
        need(op != "timezone")
    inv["version"] += 1
    return supplier_view(inv)


def handle(req):
    side = req.path.rsplit("/", 1)[-1]
    if req.method != "POST" or req.path != "/api/supplier-desk/" + side or side not in ("buyer", "supplier", "join"):
        return Reply(404, {"error": "not_found"})
    auth = req.headers.get("Authorization") or ""
    key = auth[7:].strip() if auth.startswith("Bearer ") else ""
    try:
        need(len(req.body) <= 2097152, 413, "limit")
        need(side == "join" or key != "", 401, "forbidden")
        recent = [t for t in calls.get(key or req.origin, []) if t > time.time() - 10] + [time.time()]
        calls[key or req.origin] = recent
        need(len(recent) <= 200, 429, "rate_limited")
        try:
            body = req.json()
        except ValueError:
            raise Refusal(400, "invalid")
        need(isinstance(body, dict) and body.get("clientSchema") == 2)
        write = side == "join" or body.get("op") not in ("get", "list")
        if write and side != "join":
            try:
                uuid.UUID(str(body.get("requestId")))
            except ValueError:
                raise Refusal(400, "invalid")
            done = answers.get((side, key, body["requestId"]))
            if done is not None:
                return Reply(200, done)
        answer = join(body) if side == "join" else buyer(key, body) if side == "buyer" else supplier(key, body)
        if write and side != "join":
            answers[(side, key, body["requestId"])] = copy.deepcopy(answer)
        return Reply(200, answer)
    except Refusal as refusal:
        return Reply(refusal.status, {"error": refusal.code})
