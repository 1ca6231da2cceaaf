"""Stand-in for the exchange-rate services LandedFx.Latest calls (exchangerate-api.com v6 with a key,
open.er-api.com without one): GET /fx/v6/<key>/latest/<BASE> answers with "conversion_rates",
GET /fx/v6/latest/<BASE> with "rates", both for the base currency the request names, computed from
the table in data/fx/rates.txt (units per US dollar). An unknown base gets "error-type": "unsupported-code".
"""
import re
from datetime import datetime

from serve import Reply, data_path

PREFIX = "fx"


def table():
    rates, updated = {}, None
    with open(data_path("fx", "rates.txt"), encoding="utf-8") as f:
        for line in f:
            if not line.strip() or line.startswith("#"):
                continue
            key, value = line.split()
            if key == "updated":
                updated = datetime.strptime(value, "%Y-%m-%d")
            else:
                rates[key] = float(value)
    return rates, updated


def error(status, kind):
    return Reply(status, {"result": "error", "error-type": kind})


def handle(req):
    m = re.fullmatch(r"/v6/(?:([^/]+)/)?latest/([^/]*)", req.path)
    if req.method != "GET" or not m:
        return error(404, "malformed-request")
    key, base = m.group(1), m.group(2)
    if key is not None and len(key) < 8:
        return error(403, "invalid-key")
    rates, updated = table()
    if base not in rates:
        return error(404, "unsupported-code")
    converted = {code: float("%.6g" % (per_usd / rates[base])) for code, per_usd in sorted(rates.items())}
    body = {"result": "success", "base_code": base,
            "time_last_update_unix": int((updated - datetime(1970, 1, 1)).total_seconds()),
            "time_last_update_utc": updated.strftime("%a, %d %b %Y 00:00:01 +0000"),
            "conversion_rates" if key is not None else "rates": converted}
    return Reply(200, body)
