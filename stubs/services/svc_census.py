"""Stand-in for the US Census Bureau international trade API, monthly imports by HS
(api.census.gov/data/timeseries/intltrade/imports/hs), read by CensusClient: one month, one commodity, one country
(or "-" for all), answered from data/opportunities/census.csv as an array of arrays (the variables asked for, then the
predicates in the order sent); HTTP 204 when nothing matches, as the service answers.
"""
import csv

from serve import Reply, data_path

PREFIX = "census"
PREDICATES = ("time", "I_COMMODITY", "COMM_LVL", "CTY_CODE", "SUMMARY_LVL", "SUMMARY_LVL2", "DISTRICT", "RP", "CTY_SUBCODE", "YEAR", "MONTH")


def handle(req):
    if req.path != "/data/timeseries/intltrade/imports/hs":
        return Reply(404, "<html><body>404 Not Found</body></html>", "text/html")
    get = [v for v in (req.arg("get") or "").split(",") if v]
    if not get or not req.arg("time") or not req.arg("I_COMMODITY"):
        return Reply(400, "error: the get clause, time and I_COMMODITY are required", "text/plain")
    with open(data_path("opportunities", "census.csv"), encoding="utf-8") as f:
        rows = list(csv.DictReader(f, delimiter=";"))
    period = req.arg("time")
    found = [r for r in rows if r["I_COMMODITY"] == req.arg("I_COMMODITY") and r["time"] == period
             and r["CTY_CODE"] == req.arg("CTY_CODE", r["CTY_CODE"])
             and req.arg("COMM_LVL", "HS%d" % len(r["I_COMMODITY"])) == "HS%d" % len(r["I_COMMODITY"])]
    if not found:
        return Reply(204, b"")
    predicates = [name for name in req.query if name in PREDICATES and name not in get]
    header = get + predicates
    record = dict(found[0], YEAR=period[:4], MONTH=period[5:], SUMMARY_LVL="DET", DISTRICT="-", RP="-", CTY_SUBCODE="-",
                  COMM_LVL="HS%d" % len(found[0]["I_COMMODITY"]), SUMMARY_LVL2=req.arg("SUMMARY_LVL2", ""))
    return Reply(200, [header, [record.get(name, "") for name in header]],
                 "application/json;charset=utf-8")
