"""Stands in for the hotel reservation service (FairHotels: Endpoint https://brivador.example/api/hotels).
POST search, details, quote, checkout, status, confirmation (PDF), cancellation/quote, cancellation with the
JSON bodies FairHotels sends; GET photos/<host><path> for the supplier photos. Hotels, rooms and nightly
prices are data/hotels/hotels.json; searches, quotes and bookings are kept in memory. Checkout hands over to
the payment page (checkout_url, an https address for the payment browser); /hotels/pay/<booking_token>
(POST {"result": "paid"|"failed"}) is where that page reports the payment, which confirms the booking."""
import hashlib
import json
import secrets
import struct
import zlib
from datetime import date, datetime, timedelta, timezone

from serve import Reply, data_path

PREFIX = "hotels"
SEARCHES, QUOTES, BOOKINGS = {}, {}, {}


def data():
    with open(data_path("hotels", "hotels.json"), encoding="utf-8") as handle:
        return json.load(handle)


def now():
    return datetime.now(timezone.utc).replace(microsecond=0)


def stamp(moment):
    return moment.strftime("%Y-%m-%dT%H:%M:%SZ")


def refuse(status, code, message, token=None):
    body = {"error": {"code": code, "message": message}}
    if token:
        body["booking_token"] = token
    return Reply(status, body)


def room_plan(adults, rooms, children):
    plan = [{"adults": adults // rooms + (1 if i < adults % rooms else 0), "children_ages": []} for i in range(rooms)]
    for i, age in enumerate(children):
        plan[i % rooms]["children_ages"].append(age)
    return plan


def offer(hotel, room, stay, info):
    nights = (date.fromisoformat(stay["check_out"]) - date.fromisoformat(stay["check_in"])).days
    rate = info["rates_to"][stay["currency"]]
    amount = round(room["nightly_eur"] * rate * nights * stay["rooms"], 2)
    photos = ["https://%s/%s/%d.png" % (info["photo_host"], hotel["id"], n + 1) for n in range(hotel["photos"])]
    return {"id": hotel["id"], "name": hotel["name"], "amount": amount, "currency": stay["currency"], "offer_id": room["offer_id"],
            "room_name": room["room_name"], "address": hotel["address"], "stars": hotel["stars"], "photos": photos,
            "distances": {"fair_km": hotel["fair_km"], "transport_km": hotel["transport_km"], "centre_km": hotel["centre_km"],
                          "fair_name": hotel["fair_name"], "transport_name": hotel["transport_name"], "transport_type": hotel["transport_type"],
                          "centre_name": hotel["city"] + " centre", "method": "Straight-line distance", "sources": ["OpenStreetMap"]},
            "features": {"free_cancellation": hotel["free_cancellation"], "cancellation_through_arrival": False,
                         "breakfast_included": hotel["breakfast_included"]},
            "policy": {"text": hotel["policy"], "room_conditions": ["Non-smoking"]}}


def search(body):
    info = data()
    try:
        stay = {k: body[k] for k in ("city", "country", "check_in", "check_out", "adults", "rooms", "currency")}
        stay["children_ages"] = [int(a) for a in body.get("children_ages", [])]
        stay["adults"], stay["rooms"] = int(stay["adults"]), int(stay["rooms"])
        nights = (date.fromisoformat(stay["check_out"]) - date.fromisoformat(stay["check_in"])).days
    except (KeyError, ValueError, TypeError):
        return refuse(400, "invalid_request", "The stay is incomplete.")
    if nights < 1 or stay["rooms"] < 1 or stay["adults"] < stay["rooms"] or stay["currency"] not in info["rates_to"]:
        return refuse(400, "invalid_request", "The stay dates, rooms or currency are not valid.")
    per_room = -(-stay["adults"] // stay["rooms"])
    hotels = []
    for hotel in info["hotels"]:
        if hotel["city"].lower() != stay["city"].strip().lower() or hotel["country"] != stay["country"]:
            continue
        if body.get("free_cancellation") is True and not hotel["free_cancellation"]:
            continue
        if body.get("breakfast_included") is True and not hotel["breakfast_included"]:
            continue
        rooms = [r for r in hotel["rooms"] if r["max_adults"] >= per_room]
        if rooms:
            hotels.append(offer(hotel, min(rooms, key=lambda r: r["nightly_eur"]), stay, info))
    search_id = "s-" + secrets.token_hex(8)
    SEARCHES[search_id] = {"stay": stay, "hotels": {h["id"]: h for h in hotels}, "expires": now() + timedelta(minutes=30)}
    warnings = ["Prices include VAT; city tax is paid at the hotel."] if hotels else []
    return Reply(200, {"search_id": search_id, "hotels": hotels, "warnings": warnings})


def found_search(body):
    found = SEARCHES.get(body.get("search_id", ""))
    if found is None or found["expires"] < now():
        return None
    return found


def quote(body):
    found = found_search(body)
    if found is None:
        return refuse(409, "search_expired", "The search has expired. Search again.")
    hotel_offer = found["hotels"].get(body.get("hotel_id", ""))
    if hotel_offer is None or hotel_offer["offer_id"] != body.get("offer_id"):
        return refuse(404, "offer_not_found", "This room is no longer offered.")
    stay, at = found["stay"], now()
    quote_id = "q-" + secrets.token_hex(8)
    answer = {"quote_id": quote_id, "amount": hotel_offer["amount"], "currency": hotel_offer["currency"], "hotel_name": hotel_offer["name"],
              "room_name": hotel_offer["room_name"], "policy": hotel_offer["policy"], "check_in": stay["check_in"], "check_out": stay["check_out"],
              "room_plan": room_plan(stay["adults"], stay["rooms"], stay["children_ages"]),
              "expires_at": stamp(at + timedelta(minutes=15)), "server_time": stamp(at)}
    QUOTES[quote_id] = dict(answer, hotel_id=hotel_offer["id"])
    return Reply(200, answer)


def checkout(req, body):
    q = QUOTES.get(body.get("quote_id", ""))
    if q is None:
        return refuse(404, "offer_not_found", "The quote is unknown.")
    if q["expires_at"] < stamp(now()):
        return refuse(409, "quote_expired", "The quote has expired. Check the price again.")
    if body.get("accepted_terms") is not True:
        return refuse(400, "invalid_request", "The booking terms were not accepted.")
    guests, plan = body.get("guests") or [], q["room_plan"]
    for index, room in enumerate(plan):
        inside = [g for g in guests if g.get("room") == index]
        if sum(1 for g in inside if g.get("type") == "adult") != room["adults"] or \
                sorted(g.get("age") for g in inside if g.get("type") == "child") != sorted(room["children_ages"]):
            return refuse(400, "invalid_request", "The guests do not match the quoted rooms.")
    holder = body.get("holder") or {}
    if not holder.get("email") or not holder.get("last_name"):
        return refuse(400, "invalid_request", "The booking holder is incomplete.")
    token, management = secrets.token_hex(20), secrets.token_hex(20)
    BOOKINGS[token] = {"management": management, "quote": q, "holder": holder, "guests": guests, "billing": body.get("billing"),
                       "status": "awaiting_payment", "reference": ""}
    return Reply(200, {"checkout_url": data()["checkout"] + token, "booking_token": token, "management_token": management})


def status_of(token):
    b = BOOKINGS[token]
    q = b["quote"]
    confirmed = b["status"] == "confirmed"
    return {"status": b["status"], "booking_reference": b["reference"], "hotel_name": q["hotel_name"], "room_name": q["room_name"],
            "check_in": q["check_in"], "check_out": q["check_out"], "amount": q["amount"], "currency": q["currency"],
            "message": "", "confirmation_available": confirmed, "cancellation_available": confirmed}


def pdf(lines):
    text = "BT /F1 12 Tf 56 780 Td 16 TL " + " ".join("(%s) '" % l.replace("\\", "\\\\").replace("(", "\\(").replace(")", "\\)") for l in lines) + " ET"
    objects = ["<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
               "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
               "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
               "<< /Length %d >>\nstream\n%s\nendstream" % (len(text.encode("latin-1", "replace")), text)]
    out, offsets = b"%PDF-1.4\n", []
    for number, body in enumerate(objects, 1):
        offsets.append(len(out))
        out += ("%d 0 obj\n%s\nendobj\n" % (number, body)).encode("latin-1", "replace")
    xref = len(out)
    out += ("xref\n0 %d\n0000000000 65535 f \n" % (len(objects) + 1)).encode()
    out += "".join("%010d 00000 n \n" % o for o in offsets).encode()
    out += ("trailer\n<< /Size %d /Root 1 0 R >>\nstartxref\n%d\n%%%%EOF\n" % (len(objects) + 1, xref)).encode()
    return out


def png(seed):
    colour = hashlib.sha256(seed.encode("utf-8")).digest()[:3]
    width, height = 8, 6
    raw = b"".join(b"\x00" + colour * width for _ in range(height))
    chunk = lambda kind, body: struct.pack(">I", len(body)) + kind + body + struct.pack(">I", zlib.crc32(kind + body) & 0xffffffff)
    return b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", width, height, 8, 2, 0, 0, 0)) + \
        chunk(b"IDAT", zlib.compress(raw)) + chunk(b"IEND", b"")


def booking(body, need_management=False):
    b = BOOKINGS.get(body.get("booking_token", ""))
    if b is None or need_management and body.get("management_token") != b["management"]:
        return None
    return b


def handle(req):
    route = req.path.strip("/")
    info = data()
    if req.method == "GET" and route.startswith("photos/"):
        parts = route.split("/")
        if len(parts) == 4 and parts[1] == info["photo_host"] and any(h["id"] == parts[2] and parts[3] in ["%d.png" % (n + 1) for n in range(h["photos"])] for h in info["hotels"]):
            return Reply(200, png(parts[2] + "/" + parts[3]), "image/png")
        return Reply(404, b"", "image/png")
    if route.startswith("pay/"):
        token = route[4:]
        b = BOOKINGS.get(token)
        if b is None:
            return Reply(404, "<html><body>Unknown booking</body></html>", "text/html; charset=utf-8")
        if req.method == "POST" and b["status"] == "awaiting_payment":
            paid = (req.json().get("result") if req.body.startswith(b"{") else req.form().get("result")) == "paid"
            b["status"] = "confirmed" if paid else "payment_failed"
            if paid:
                b["reference"] = "BR-" + token[:8].upper()
        return Reply(200, "<html><head><title>Payment</title></head><body><h1>%s</h1><p>%s %s</p><p>Status: %s</p></body></html>" % (
            b["quote"]["hotel_name"], b["quote"]["amount"], b["quote"]["currency"], b["status"]), "text/html; charset=utf-8")
    if req.method != "POST":
        return refuse(405, "method_not_allowed", "Use POST.")
    try:
        body = req.json()
    except ValueError:
        return refuse(400, "invalid_request", "The body is not JSON.")
    if route == "search":
        return search(body)
    if route == "details":
        found = found_search(body)
        hotel_offer = found and found["hotels"].get(body.get("hotel_id", ""))
        return Reply(200, {"hotel": hotel_offer}) if hotel_offer else refuse(409, "search_expired", "The search has expired. Search again.")
    if route == "quote":
        return quote(body)
    if route == "checkout":
        return checkout(req, body)
    if route == "status":
        return Reply(200, status_of(body["booking_token"])) if booking(body) else refuse(404, "booking_not_found", "Unknown booking.")
    if route == "confirmation":
        b = booking(body)
        if b is None or b["status"] != "confirmed":
            return refuse(409, "not_confirmed", "The booking is not confirmed.")
        q = b["quote"]
        return Reply(200, pdf(["Booking confirmation " + b["reference"], q["hotel_name"], q["room_name"],
                               q["check_in"] + " - " + q["check_out"], "%.2f %s" % (q["amount"], q["currency"]),
                               "Holder: %s %s" % (b["holder"].get("first_name", ""), b["holder"].get("last_name", ""))]), "application/pdf")
    if route == "cancellation/quote":
        b = booking(body, True)
        if b is None:
            return refuse(404, "booking_not_found", "Unknown booking.")
        if b["status"] != "confirmed":
            return Reply(200, {"can_cancel": False, "message": "Only a confirmed booking can be cancelled."})
        hotel = next(h for h in info["hotels"] if h["id"] == b["quote"]["hotel_id"])
        free = hotel["free_until_days"] > 0 and date.today() <= date.fromisoformat(b["quote"]["check_in"]) - timedelta(days=hotel["free_until_days"])
        at = now()
        b["cancel_quote"] = "cq-" + secrets.token_hex(8)
        return Reply(200, {"can_cancel": True, "estimated_refund": b["quote"]["amount"] if free else 0, "currency": b["quote"]["currency"],
                           "message": "" if free else "This booking is no longer refundable.", "quote_id": b["cancel_quote"],
                           "expires_at": stamp(at + timedelta(minutes=10)), "server_time": stamp(at)})
    if route == "cancellation":
        b = booking(body, True)
        if b is None or b.get("cancel_quote") != body.get("quote_id"):
            return refuse(409, "quote_expired", "Check the cancellation again.")
        b["status"] = "cancelled_refund_pending"
        return Reply(200, {"status": b["status"]})
    return refuse(404, "not_found", "Unknown route.")
