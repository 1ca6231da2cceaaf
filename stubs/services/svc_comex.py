"""Stand-in for MDIC Comex Stat's annual import files (balanca.mdic.gov.br/balanca/bd/comexstat-bd/ncm/IMP_<yyyy>.csv),
read by ComexStatClient.Download: the year's rows of data/opportunities/comex.csv as the ';' CSV the service publishes.
"""
import re

from serve import Reply, data_path

PREFIX = "comex"


def handle(req):
    match = re.match(r"^/balanca/bd/comexstat-bd/ncm/IMP_([0-9]{4})\.csv$", req.path)
    if not match:
        return Reply(404, "<html><body>Not Found</body></html>", "text/html")
    with open(data_path("opportunities", "comex.csv"), encoding="utf-8") as f:
        lines = f.read().splitlines()
    rows = [l for l in lines[1:] if l.split(";")[0] == match.group(1)]
    if not rows:
        return Reply(404, "<html><body>Not Found</body></html>", "text/html")
    body = "\r\n".join([lines[0]] + rows) + "\r\n"
    return Reply(200, body.encode("utf-8"), "text/csv")
