"""Stand-in for PNCP, Brazil's public procurement portal API (pncp.gov.br): open-proposal and contract searches,
an exact procurement or contract record, its items, its document list and its PDF documents (PncpClient).

Answers from data/opportunities/pncp.json, filtered by the request (closing date, state, publication dates, page).
"""
import re

import opp_common as c
from serve import Reply

PREFIX = "pncp"
API = "(?:/api/consulta/v1|/api/pncp/v1|/pncp-api/v1)"
RESOURCE = re.compile("^" + API + r"/orgaos/([0-9]{14})/(compras|contratos)/([0-9]{4})/([1-9][0-9]*)(/itens|/arquivos(?:/([1-9][0-9]*))?)?$")


def control(row, kind):
    return "%s-%d-%06d/%d" % (row["cnpj"], kind, row["seq"], row["year"])


def procurement(p):
    return {"numeroControlePNCP": control(p, 1), "orgaoEntidade": {"cnpj": p["cnpj"], "razaoSocial": p["buyer"]},
            "unidadeOrgao": {"ufSigla": p["uf"]}, "anoCompra": p["year"], "sequencialCompra": p["seq"], "numeroCompra": p["number"],
            "objetoCompra": p["object"], "situacaoCompraId": p["situation"], "situacaoCompraNome": p["situationName"],
            "valorTotalEstimado": p["value"], "srp": p.get("srp", False), "dataPublicacaoPncp": c.stamp(p["published"], hour=9),
            "dataAtualizacaoGlobal": c.stamp(p["published"], hour=9), "dataEncerramentoProposta": c.stamp(p["closes"])}


def contract(k):
    row = {"numeroControlePNCP": control(k, 2), "orgaoEntidade": {"cnpj": k["cnpj"], "razaoSocial": k["buyer"]},
           "numeroContratoEmpenho": k["number"], "objetoContrato": k["object"], "nomeRazaoSocialFornecedor": k["supplier"],
           "niFornecedor": k["supplierId"], "valorGlobal": k["value"], "dataPublicacaoPncp": c.stamp(k["published"], hour=9),
           "dataAtualizacao": c.stamp(k["published"], hour=9)}
    if k.get("procurement"):
        row["numeroControlePNCPCompra"] = k["procurement"]
    return row


def search(rows, req):
    number, size = c.integer(req.arg("pagina"), 0, 1), c.integer(req.arg("tamanhoPagina"), 0, 10, 500)
    if not number or not size:
        return c.error(400, "pagina and tamanhoPagina are required")
    if not rows:
        return Reply(204, b"")
    total = (len(rows) + size - 1) // size
    return Reply(200, {"data": c.page(rows, number, size), "totalRegistros": len(rows), "totalPaginas": total,
                       "numeroPagina": number, "paginasRestantes": max(0, total - number), "empty": False})


def handle(req):
    data = c.load("pncp.json")
    if req.path == "/api/consulta/v1/contratacoes/proposta":
        until, uf = c.parse_day(req.arg("dataFinal"), "%Y%m%d"), (req.arg("uf") or "").upper()
        if until is None:
            return c.error(400, "dataFinal yyyyMMdd is required")
        rows = [p for p in data["procurements"] if c.day(0) <= c.day(p["closes"]) <= until]  # still receiving, closing by dataFinal
        return search([procurement(p) for p in rows if not uf or p["uf"] == uf], req)
    if req.path == "/api/consulta/v1/contratos":
        start, until = c.parse_day(req.arg("dataInicial"), "%Y%m%d"), c.parse_day(req.arg("dataFinal"), "%Y%m%d")
        if start is None or until is None:
            return c.error(400, "dataInicial and dataFinal yyyyMMdd are required")
        return search([contract(k) for k in data["contracts"] if start <= c.day(k["published"]) <= until], req)
    match = RESOURCE.match(req.path)
    if not match:
        return c.error(404, "no such route")
    cnpj, kind, year, seq, tail, document = match.groups()
    rows = data["procurements" if kind == "compras" else "contracts"]
    row = next((r for r in rows if r["cnpj"] == cnpj and r["year"] == int(year) and r["seq"] == int(seq)), None)
    if row is None:
        return c.error(404, "record not found")
    if not tail:
        return Reply(200, procurement(row) if kind == "compras" else contract(row))
    if tail == "/itens":
        items = row.get("items", []) if kind == "compras" else []
        return Reply(200, c.page(items, c.integer(req.arg("pagina"), 1, 1), c.integer(req.arg("tamanhoPagina"), 100, 1, 500)))
    documents = row.get("documents", [])
    base = "https://pncp.gov.br/pncp-api/v1/orgaos/%s/%s/%s/%s/arquivos" % (cnpj, kind, year, seq)
    if document is None:
        return Reply(200, [{"sequencialDocumento": d["seq"], "url": "%s/%d" % (base, d["seq"]), "uri": "%s/%d" % (base, d["seq"]),
                            "titulo": d["title"], "tipoDocumentoNome": d["type"], "statusAtivo": True} for d in documents])
    doc = next((d for d in documents if d["seq"] == int(document)), None)
    if doc is None:
        return c.error(404, "document not found")
    return Reply(200, c.pdf(doc["text"]), "application/pdf", {"Content-Disposition": 'attachment; filename="documento-%d.pdf"' % doc["seq"]})
