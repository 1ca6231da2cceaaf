"""Stand-in for Eurostat's Comext dissemination API, dataset DS-045409 (EU trade since 1988 by HS2-4-6 and CN8;
ec.europa.eu/eurostat/api/comext/dissemination/statistics/1.0/data/DS-045409), read by EurostatClient: the
JSON-stat 2.0 cube of the reporters, partner, product, indicators and months asked, filled from
data/opportunities/eurostat.csv (cells it does not hold are left out, as the service leaves unpublished cells out).
"""
import csv

from serve import Reply, data_path

PREFIX = "eurostat"
PATH = "/eurostat/api/comext/dissemination/statistics/1.0/data/DS-045409"
LABELS = {"VALUE_IN_EUROS": "Value in euros", "QUANTITY_IN_100KG": "Quantity in 100 kg", "SUPPLEMENTARY_QUANTITY": "Supplementary quantity"}


def dimension(label, codes, names=None):
    return {"label": label, "category": {"index": {code: i for i, code in enumerate(codes)},
                                         "label": {code: (names or {}).get(code, code) for code in codes}}}


def handle(req):
    if req.path != PATH:
        return Reply(404, {"error": {"status": 404, "label": "No such dataset"}})
    asked = {axis: req.query.get(axis, []) for axis in ("freq", "reporter", "partner", "product", "flow", "indicators", "time")}
    if any(not codes for codes in asked.values()):
        return Reply(400, {"error": {"status": 400, "label": "Each dimension needs at least one code"}})
    with open(data_path("opportunities", "eurostat.csv"), encoding="utf-8") as f:
        held = {(r["reporter"], r["partner"], r["product"], r["period"]): r for r in csv.DictReader(f, delimiter=";")}
    ids = ["freq", "reporter", "partner", "product", "flow", "indicators", "time"]
    sizes = [len(asked[i]) for i in ids]
    values, flat = {}, 0
    for freq in asked["freq"]:
        for reporter in asked["reporter"]:
            for partner in asked["partner"]:
                for product in asked["product"]:
                    for flow in asked["flow"]:
                        for indicator in asked["indicators"]:
                            for period in asked["time"]:
                                row = held.get((reporter, partner, product, period))
                                cell = (row or {}).get(indicator) if freq == "M" and flow == "1" else None
                                if cell:
                                    values[str(flat)] = float(cell) if "." in cell else int(cell)
                                flat += 1
    return Reply(200, {
        "version": "2.0", "class": "dataset", "label": "EU trade since 1988 by HS2-4-6 and CN8",
        "source": "ESTAT", "updated": "2026-11-15T23:00:00+0100", "value": values, "id": ids, "size": sizes,
        "dimension": {"freq": dimension("FREQ", asked["freq"], {"M": "Monthly"}),
                      "reporter": dimension("REPORTER", asked["reporter"]), "partner": dimension("PARTNER", asked["partner"]),
                      "product": dimension("PRODUCT", asked["product"]), "flow": dimension("FLOW", asked["flow"], {"1": "IMPORT", "2": "EXPORT"}),
                      "indicators": dimension("INDICATORS", asked["indicators"], LABELS), "time": dimension("TIME", asked["time"])},
        "extension": {"id": "DS-045409", "agencyId": "ESTAT", "version": "1.0", "lang": "EN"}}, "application/json")
