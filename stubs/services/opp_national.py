"""The ten national tender sources of Smart Opportunities (OpportunityNationalSources), each answered in the format its
adapter reads, from data/opportunities/national.json (dates held as days from today); used by svc_find_tender.py,
svc_boamp.py, svc_etenders.py, svc_secop.py, svc_arce.py, svc_prozorro.py, svc_canadabuys.py, svc_worldbank.py,
svc_sercop.py and svc_pcsp.py, one prefix each. Links the services hand out name the real hosts, as theirs do; the
program sends them to the stand-in through the same setting.
"""
import csv
import datetime
import io
import json
import re
from urllib.parse import urlencode
from xml.sax.saxutils import escape

import opp_common as c
from serve import Reply

JSON = "application/json; charset=utf-8"


def notices(source):
    return c.load("national.json")[source]


def iso(offset, hour=9, zone="Z"):
    return c.stamp(offset, "%Y-%m-%dT%H:%M:%S", hour) + zone


def between(offset, start, until):
    return (start is None or c.day(offset) >= start) and (until is None or c.day(offset) <= until)


def ocds_release(n, release_id, tags, date_offset=None, method=None):
    tender = {"id": n["id"] + "-tender", "title": n["title"], "description": n["description"], "status": "active",
              "value": {"amount": n["value"], "currency": n.get("currency", "")},
              "tenderPeriod": {"startDate": iso(n["published"]), "endDate": iso(n["deadline"], 12)},
              "items": [{"id": i["id"], "description": i["description"], "quantity": i["quantity"], "unit": {"name": i["unit"]}} for i in n.get("items", [])]}
    if method:
        tender["procurementMethodDetails"] = method
    return {"ocid": n["id"], "id": release_id, "date": iso(n["published"] if date_offset is None else date_offset), "tag": tags,
            "initiationType": "tender", "language": "en", "buyer": {"id": n.get("buyerId", n["buyer"]), "name": n["buyer"]}, "tender": tender}


# --- United Kingdom, Find a Tender: OCDS release packages with a cursor, and record packages ---------------------------
def find_tender(req):
    real = "https://www.find-tender.service.gov.uk/api/1.0/"
    if req.path.startswith("/api/1.0/ocdsRecordPackages/"):
        n = next((x for x in notices("uk-fts") if x["id"] == req.path.rsplit("/", 1)[1]), None)
        if n is None:
            return c.error(404, "no such process")
        release = ocds_release(n, n["release"], ["tender"])
        return Reply(200, {"uri": real + "ocdsRecordPackages/" + n["id"], "records": [
            {"ocid": n["id"], "releases": [release], "compiledRelease": dict(release, id=n["id"] + "-compiled", tag=["compiled"])}]}, JSON)
    if req.path != "/api/1.0/ocdsReleasePackages":
        return c.error(404, "no such route")
    start = c.parse_day((req.arg("updatedFrom") or "")[:10], "%Y-%m-%d")
    until = c.parse_day((req.arg("updatedTo") or "")[:10], "%Y-%m-%d")
    limit, cursor = c.integer(req.arg("limit"), 100, 1, 100), req.arg("cursor") or "o0"
    hits = sorted((n for n in notices("uk-fts") if between(n["published"], start, until)), key=lambda n: n["published"], reverse=True)
    offset = c.integer(cursor[1:], 0, 0)
    body = {"uri": real + "ocdsReleasePackages", "publishedDate": iso(0), "license": "https://www.nationalarchives.gov.uk/doc/open-government-licence/version/3/",
            "releases": [ocds_release(n, n["release"], ["tender"]) for n in hits[offset:offset + limit]], "links": {}}
    if offset + limit < len(hits):
        body["links"]["next"] = real + "ocdsReleasePackages?" + urlencode(
            [(k, req.arg(k)) for k in ("limit", "updatedFrom", "updatedTo") if req.arg(k)] + [("cursor", "o%d" % (offset + limit))])
    return Reply(200, body, JSON)


# --- South Africa, eTenders: compiled OCDS releases by page ----------------------------------------------------------
def etenders(req):
    if req.path.startswith("/api/OCDSReleases/release/"):
        n = next((x for x in notices("za-etender") if x["id"] == req.path.rsplit("/", 1)[1]), None)
        return c.error(404, "no such release") if n is None else Reply(200, ocds_release(n, n["id"] + "-compiled", ["compiled"], method=n["method"]), JSON)
    if req.path != "/api/OCDSReleases":
        return c.error(404, "no such route")
    number, size = c.integer(req.arg("PageNumber"), 1, 1), c.integer(req.arg("PageSize"), 50, 1, 100)
    start, until = c.parse_day(req.arg("dateFrom"), "%Y-%m-%d"), c.parse_day(req.arg("dateTo"), "%Y-%m-%d")
    hits = sorted((n for n in notices("za-etender") if between(n["published"], start, until)), key=lambda n: n["published"], reverse=True)
    body = {"releases": [ocds_release(n, n["id"] + "-compiled", ["compiled"], method=n["method"]) for n in c.page(hits, number, size)], "links": {}}
    if number * size < len(hits):
        body["links"]["next"] = "https://ocds-api.etenders.gov.za/api/OCDSReleases?" + urlencode(
            [("PageNumber", number + 1), ("PageSize", size), ("dateFrom", req.arg("dateFrom")), ("dateTo", req.arg("dateTo"))])
    return Reply(200, body, JSON)


# --- France, BOAMP: Opendatasoft records with a where clause ----------------------------------------------------------
def boamp(req):
    if req.path != "/api/explore/v2.1/catalog/datasets/boamp/records":
        return c.error(404, "no such route")
    where, rows = req.arg("where") or "", notices("fr-boamp")
    exact = re.fullmatch(r"idweb='([0-9-]+)'", where)
    if exact:
        rows = [n for n in rows if n["id"] == exact.group(1)]
    else:
        low = re.search(r"dateparution >= date'([0-9-]{10})'", where)
        high = re.search(r"dateparution <= date'([0-9-]{10})'", where)
        rows = [n for n in rows if between(n["published"], low and c.parse_day(low.group(1), "%Y-%m-%d"), high and c.parse_day(high.group(1), "%Y-%m-%d"))]
    rows.sort(key=lambda n: (n["published"], n["id"]), reverse=True)
    limit, offset = c.integer(req.arg("limit"), 10, 1, 100), c.integer(req.arg("offset"), 0, 0)

    def record(n):
        deadline = iso(n["deadline"], 12, "+01:00")
        simple = {"organisme": {"codeIdentificationNational": n["buyerId"], "acheteurPublic": n["buyer"]},
                  "initial": {"natureMarche": {"intitule": n["title"], "description": n["title"], "codeCPV": {"objetPrincipal": {"classPrincipale": n["cpv"]}}},
                              "procedure": {"dateReceptionOffres": deadline}, "communication": {"identifiantInterne": "AO-" + n["id"]}}}
        return {"idweb": n["id"], "nature": n["nature"], "etat": n["etat"], "contractfolderid": None, "objet": n["title"], "nomacheteur": n["buyer"],
                "titulaire": None, "dateparution": c.day(n["published"]).isoformat(), "datelimitereponse": deadline,
                "donnees": json.dumps({"FNSimple": simple}), "gestion": json.dumps({"INDEXATION": {"DATE_LIMITE_REPONSE": deadline}}),
                "annonce_lie": None, "annonces_anterieures": None}
    return Reply(200, {"total_count": len(rows), "results": [record(n) for n in rows[offset:offset + limit]]}, JSON)


# --- Colombia, SECOP II on datos.gov.co: Socrata rows with a SoQL where clause ---------------------------------------
def secop(req):
    if req.path != "/resource/p6dx-8zbt.json":
        return c.error(404, "no such dataset")
    where, rows = req.arg("$where") or "", notices("co-secop2")
    exact = re.fullmatch(r"id_del_proceso ?= ?'([^']+)'", where)
    if exact:
        rows = [n for n in rows if n["id"] == exact.group(1)]
    else:
        low = re.search(r"fecha_de_publicacion_del >= '([0-9-]{10})", where)
        high = re.search(r"fecha_de_publicacion_del < '([0-9-]{10})", where)
        rows = [n for n in rows if (not low or c.day(n["published"]) >= c.parse_day(low.group(1), "%Y-%m-%d"))
                and (not high or c.day(n["published"]) < c.parse_day(high.group(1), "%Y-%m-%d"))]
        state = re.search(r"estado_del_procedimiento = '([^']+)'", where)
        if state:
            rows = [n for n in rows if n["status"] == state.group(1)]
        like = re.search(r"like '%([^']*)%'", where)
        if like:
            rows = [n for n in rows if like.group(1) in n["title"].upper() or like.group(1) in n["description"].upper()]
    rows.sort(key=lambda n: n["id"])
    limit, offset = c.integer(req.arg("$limit"), 1000, 1, 50000), c.integer(req.arg("$offset"), 0, 0)
    return Reply(200, [{"id_del_proceso": n["id"], "referencia_del_proceso": n["id"].replace("CO1.REQ.", "REF-"), "nombre_del_procedimiento": n["title"],
                        "descripci_n_del_procedimiento": n["description"], "entidad": n["buyer"], "nit_entidad": n["buyerId"],
                        "fecha_de_publicacion_del": c.stamp(n["published"], "%Y-%m-%dT00:00:00.000"), "fecha_de_ultima_publicaci": c.stamp(n["published"], "%Y-%m-%dT00:00:00.000"),
                        "fecha_de_recepcion_de": c.stamp(n["deadline"], "%Y-%m-%dT00:00:00.000"), "estado_del_procedimiento": n["status"], "fase": n["phase"],
                        "modalidad_de_contratacion": n["modality"], "adjudicado": "Si" if n["status"] == "Adjudicado" else "No", "precio_base": str(n["value"]),
                        "urlproceso": {"url": "https://community.secop.gov.co/Public/Tendering/OpportunityDetail/Index?noticeUID=" + n["id"].replace("REQ", "NTC")}}
                       for n in rows[offset:offset + limit]], JSON)


# --- Uruguay, ARCE: the RSS of recent OCDS release events, records and releases -------------------------------------
def arce_releases(n):
    """The process's releases, oldest first: its call, and an amendment when it has one."""
    first = dict(ocds_release(n, "llamado-" + n["id"], ["tender"]), ocid="ocds-yfs5dr-" + n["id"])
    out = [("llamado-" + n["id"], first)]
    if "amended" in n:
        out.append(("modif_llamado-%s-1" % n["id"], dict(first, id="modif_llamado-%s-1" % n["id"], date=iso(n["amended"], 11), tag=["tenderAmendment"])))
    return out


def arce(req):
    base = "https://www.comprasestatales.gub.uy/ocds/"
    if req.path == "/ocds/rss":
        events = sorted(((r["date"], name) for n in notices("uy-arce") for name, r in arce_releases(n)), reverse=True)[:500]
        items = "".join("<item><title>%s</title><link>%srelease/%s</link><pubDate>%s</pubDate></item>" % (name, base.replace("https", "http"), name, date)
                        for date, name in events)
        return Reply(200, '<?xml version="1.0" encoding="UTF-8"?><rss version="2.0"><channel><title>ARCE OCDS</title><link>%srss</link>'
                          "<description>Releases OCDS</description>%s</channel></rss>" % (base, items), "application/rss+xml; charset=utf-8")
    m = re.fullmatch(r"/ocds/(record|release)/([A-Za-z0-9_-]+)", req.path)
    for n in notices("uy-arce") if m else []:
        releases = arce_releases(n)
        if m.group(1) == "record" and m.group(2) == n["id"]:
            return Reply(200, {"records": [{"ocid": "ocds-yfs5dr-" + n["id"], "releases": [{"url": base + "release/" + name, "date": r["date"]} for name, r in releases]}]}, JSON)
        for name, r in releases:
            if m.group(1) == "release" and m.group(2) == name:
                return Reply(200, {"uri": base + "release/" + name, "releases": [r]}, JSON)
    return c.error(404, "no such record or release")


# --- Ukraine, Prozorro: the modification feed and full tenders -------------------------------------------------------
def prozorro(req):
    real = "https://public.api.openprocurement.org/api/2.5/tenders"

    def modified(n):
        return (datetime.datetime.combine(c.day(n["modified"]), datetime.time(8)) - datetime.datetime(1970, 1, 1)).total_seconds()
    rows = sorted(notices("ua-prozorro"), key=modified, reverse=req.arg("descending") == "1")
    if req.path.startswith("/api/2.5/tenders/"):
        n = next((x for x in rows if x["id"] == req.path.rsplit("/", 1)[1]), None)
        if n is None:
            return c.error(404, "Not Found")
        return Reply(200, {"data": {"id": n["id"], "tenderID": n["tenderID"], "title": n["title"], "description": n["description"], "status": n["status"],
                                    "procurementMethodType": "aboveThreshold", "dateCreated": iso(n["published"], 9, "+02:00"), "dateModified": iso(n["modified"], 10, "+02:00"),
                                    "tenderPeriod": {"startDate": iso(n["published"], 9, "+02:00"), "endDate": iso(n["deadline"], 12, "+02:00")},
                                    "procuringEntity": {"name": n["buyer"], "identifier": {"scheme": "UA-EDR", "id": n["buyerId"]}},
                                    "value": {"amount": n["value"], "currency": n["currency"], "valueAddedTaxIncluded": True},
                                    "items": [{"id": i["id"], "description": i["description"], "quantity": i["quantity"], "unit": {"name": i["unit"]},
                                               "classification": {"scheme": "ДК021", "id": i["cpv"]}} for i in n["items"]]}}, JSON)
    if req.path != "/api/2.5/tenders":
        return c.error(404, "Not Found")
    limit, after = c.integer(req.arg("limit"), 100, 1, 1000), req.arg("offset")
    if after:
        rows = [n for n in rows if (modified(n) < float(after)) == (req.arg("descending") == "1") and modified(n) != float(after)]
    page = rows[:limit]
    body = {"data": [{"id": n["id"], "dateModified": iso(n["modified"], 10, "+02:00")} for n in page]}
    if page:
        offset = "%.1f" % modified(page[-1])
        body["next_page"] = {"offset": offset, "path": "/api/2.5/tenders?" + urlencode([("descending", 1), ("limit", limit), ("offset", offset)]),
                             "uri": real + "?" + urlencode([("descending", 1), ("limit", limit), ("offset", offset)])}
    return Reply(200, body, JSON)


# --- Canada, CanadaBuys: the open tender file and the fiscal-year history files ---------------------------------------
CANADA = ["title-titre-eng", "title-titre-fra", "referenceNumber-numeroReference", "amendmentNumber-numeroModification", "solicitationNumber-numeroSollicitation",
          "publicationDate-datePublication", "tenderClosingDate-appelOffresDateCloture", "amendmentDate-dateModification", "tenderStatus-appelOffresStatut-eng",
          "noticeType-avisType-eng", "contractingEntityName-nomEntitContractante-eng", "tenderDescription-descriptionAppelOffres-eng", "noticeURL-URLavis-eng", "unspsc"]


def canadabuys(req):
    m = re.fullmatch(r"/opendata/pub/(?:openTenderNotice-ouvertAvisAppelOffres|([0-9]{4})-([0-9]{4})-TenderNotice-AvisAppelOffres)\.csv", req.path)
    if not m:
        return Reply(404, "<html><body>Page not found</body></html>", "text/html")
    if m.group(1):
        first = datetime.date(int(m.group(1)), 4, 1)
        rows = [n for n in notices("ca-canadabuys") if first <= c.day(n["published"]) < datetime.date(first.year + 1, 4, 1)]
    else:
        rows = [n for n in notices("ca-canadabuys") if n["status"] == "Open" and n["deadline"] >= 0]
    out = io.StringIO()
    writer = csv.writer(out, lineterminator="\r\n")
    writer.writerow(CANADA)
    for n in rows:
        writer.writerow([n["title"], "", n["id"], "000", n["solicitation"], c.day(n["published"]).isoformat(), c.stamp(n["deadline"], "%Y-%m-%dT%H:%M:%S", 14), "",
                         n["status"], n["type"], n["buyer"], n["description"], "https://canadabuys.canada.ca/en/tender-opportunities/tender-notice/" + n["id"].lower(), "25101500"])
    return Reply(200, ("\ufeff" + out.getvalue()).encode("utf-8"), "text/csv; charset=utf-8")


# --- World Bank procurement notices -----------------------------------------------------------------------------------
def worldbank(req):
    if req.path != "/api/v2/procnotices":
        return c.error(404, "no such route")
    rows = sorted(notices("wb-procurement"), key=lambda n: n["published"], reverse=True)
    if req.arg("id"):
        rows = [n for n in rows if n["id"] == req.arg("id")]
    size, offset = c.integer(req.arg("rows"), 10, 1, 500), c.integer(req.arg("os"), 0, 0)
    return Reply(200, {"rows": size, "os": offset, "total": len(rows), "procnotices": [
        {"id": n["id"], "notice_type": n["type"], "notice_status": "Published", "bid_description": n["title"], "notice_text": n["text"],
         "project_id": n["project"], "bid_reference_no": n["reference"], "contact_organization": n["buyer"], "project_ctry_name": n["country"],
         "noticedate": c.stamp(n["published"], "%Y-%m-%dT00:00:00Z"), "updatedate": c.stamp(n["published"], "%Y-%m-%dT00:00:00Z"), "notice_version": "1",
         "notice_lang_name": "English", "submission_deadline_date": c.stamp(n["deadline"], "%Y-%m-%dT00:00:00Z"), "submission_deadline_time": "14:00"}
        for n in rows[offset:offset + size]]}, JSON)


# --- Ecuador, SERCOP: the OCDS keyword search of a year, and records -------------------------------------------------
def sercop(req):
    rows = notices("ec-sercop")
    if req.path == "/PLATAFORMA/api/record":
        n = next((x for x in rows if x["id"] == req.arg("ocid")), None)
        if n is None:
            return c.error(404, "record not found")
        compiled = dict(ocds_release(n, n["id"] + "-1", ["compiled"]), language="es")
        compiled["date"] = compiled["tender"]["tenderPeriod"]["startDate"] = iso(n["published"], 9, "-05:00")
        compiled["tender"]["tenderPeriod"]["endDate"] = iso(n["deadline"], 12, "-05:00")
        return Reply(200, {"uri": "https://datosabiertos.compraspublicas.gob.ec/PLATAFORMA/api/record?ocid=" + n["id"], "version": "1.1",
                           "license": "https://creativecommons.org/licenses/by/3.0/ec/", "records": [{"ocid": n["id"], "compiledRelease": compiled}]}, JSON)
    if req.path != "/PLATAFORMA/api/search_ocds":
        return c.error(404, "no such route")
    year, words, number = c.integer(req.arg("year"), 0), req.arg("search") or "", c.integer(req.arg("page"), 1, 1)
    hits = [n for n in rows if c.day(n["published"]).year == year and c.matches(words, n["title"], n["description"])]
    size = 10
    return Reply(200, {"page": number, "pages": (len(hits) + size - 1) // size, "total": len(hits), "data": [
        {"ocid": n["id"], "year": year, "buyerName": n["buyer"], "title": n["title"], "description": n["description"], "date": iso(n["published"], 9, "-05:00")}
        for n in c.page(hits, number, size)]}, JSON)


# --- Spain, PCSP: the Atom syndication of contracting profiles -------------------------------------------------------
PCSP_PAGE = 500


def pcsp(req):
    real = "https://contrataciondelsectorpublico.gob.es/sindicacion/"
    m = re.fullmatch(r"/sindicacion/sindicacion_643/licitacionesPerfilesContratanteCompleto3(?:_([0-9]{8}_[0-9]{6}))?\.atom", req.path)
    if not m:
        return Reply(404, "<html><body>No encontrado</body></html>", "text/html")
    rows = sorted(notices("es-pcsp"), key=lambda n: n["updated"], reverse=True)
    if m.group(1):  # an older page holds the entries updated before its time stamp
        before = datetime.datetime.strptime(m.group(1), "%Y%m%d_%H%M%S")
        rows = [n for n in rows if datetime.datetime.combine(c.day(n["updated"]), datetime.time(10, 15)) < before]
    page, rest = rows[:PCSP_PAGE], rows[PCSP_PAGE:]
    entries = "".join(
        '<entry><id>{real}licitacionesPerfilContratante/{id}</id><link href="https://contrataciondelsectorpublico.gob.es/wps/poc?uri=deeplink:detalle_licitacion&amp;idEvl={id}"/>'
        "<summary type=\"text\">{title}</summary><title>{title}</title><updated>{updated}</updated>"
        "<cac-place-ext:ContractFolderStatus><cbc:ContractFolderID>{reference}</cbc:ContractFolderID>"
        "<cbc-place-ext:ContractFolderStatusCode listURI=\"https://contrataciondelestado.es/codice/cl/2.04/SyndicationContractFolderStatusCode-2.04.gc\">{status}</cbc-place-ext:ContractFolderStatusCode>"
        "<cac-place-ext:LocatedContractingParty><cac:Party><cac:PartyIdentification><cbc:ID schemeName=\"DIR3\">{buyerId}</cbc:ID></cac:PartyIdentification>"
        "<cac:PartyName><cbc:Name>{buyer}</cbc:Name></cac:PartyName></cac:Party></cac-place-ext:LocatedContractingParty>"
        "<cac:ProcurementProject><cbc:Name>{description}</cbc:Name><cac:BudgetAmount><cbc:EstimatedOverallContractAmount currencyID=\"EUR\">{value}</cbc:EstimatedOverallContractAmount></cac:BudgetAmount>"
        "<cac:RequiredCommodityClassification><cbc:ItemClassificationCode>{cpv}</cbc:ItemClassificationCode></cac:RequiredCommodityClassification></cac:ProcurementProject>"
        "<cac:TenderingProcess><cac:TenderSubmissionDeadlinePeriod><cbc:EndDate>{end}</cbc:EndDate><cbc:EndTime>14:00:00</cbc:EndTime></cac:TenderSubmissionDeadlinePeriod></cac:TenderingProcess>"
        "</cac-place-ext:ContractFolderStatus></entry>".format(
            real=real, id=n["id"], title=escape(n["title"]), updated=c.stamp(n["updated"], "%Y-%m-%dT10:15:22.000+01:00"), reference=escape(n["reference"]),
            status=n["status"], buyerId=n["buyerId"], buyer=escape(n["buyer"]), description=escape(n["description"]), value=n["value"], cpv=n["cpv"],
            end=c.day(n["deadline"]).isoformat()) for n in page)
    self_name = "licitacionesPerfilesContratanteCompleto3" + ("_" + m.group(1) if m.group(1) else "") + ".atom"
    older = ""
    if rest:
        stamp = datetime.datetime.combine(c.day(page[-1]["updated"]), datetime.time(10, 15)).strftime("%Y%m%d_%H%M%S")
        older = '<link href="%ssindicacion_643/licitacionesPerfilesContratanteCompleto3_%s.atom" rel="next"/>' % (real, stamp)
    return Reply(200, '<?xml version="1.0" encoding="UTF-8"?><feed xmlns="http://www.w3.org/2005/Atom" '
                      'xmlns:cbc="urn:dgpe:names:draft:codice:schema:xsd:CommonBasicComponents-2" xmlns:cac="urn:dgpe:names:draft:codice:schema:xsd:CommonAggregateComponents-2" '
                      'xmlns:cac-place-ext="urn:dgpe:names:draft:codice-place-ext:schema:xsd:CommonAggregateComponents-2" '
                      'xmlns:cbc-place-ext="urn:dgpe:names:draft:codice-place-ext:schema:xsd:CommonBasicComponents-2">'
                      '<author><name>Plataforma de Contratación del Sector Público</name></author><id>%ssindicacion_643/%s</id>'
                      '<link href="%ssindicacion_643/%s" rel="self"/>%s<title>Licitaciones publicadas en la PCSP</title><updated>%s</updated>%s</feed>'
                 % (real, self_name, real, self_name, older, c.stamp(0, "%Y-%m-%dT%H:%M:%S.000+01:00"), entries), "application/atom+xml; charset=utf-8")
