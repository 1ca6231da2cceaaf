"""Shared helpers of the opportunity and market-data stand-ins (svc_pncp.py, svc_ted.py, ...); not a service itself.

The notices they hold are dated relative to today (a number of days), so open notices stay open on any day.
"""
import datetime
import json
import re

from serve import Reply, data_path


def load(name):
    with open(data_path("opportunities", name), encoding="utf-8") as f:
        return json.load(f)


def day(offset):
    """The date `offset` days from today (UTC)."""
    return datetime.datetime.utcnow().date() + datetime.timedelta(days=int(offset))


def stamp(offset, fmt="%Y-%m-%dT%H:%M:%S", hour=10):
    return datetime.datetime.combine(day(offset), datetime.time(hour)).strftime(fmt)


def parse_day(text, fmt):
    try:
        return datetime.datetime.strptime(text, fmt).date()
    except (TypeError, ValueError):
        return None


def words(text):
    return [w for w in re.split(r"[^\w]+", (text or "").lower()) if w]


def matches(keywords, *texts):
    """Every keyword appears in one of the texts (case-insensitive); no keyword matches everything."""
    body = " ".join(t or "" for t in texts).lower()
    return all(w in body for w in words(keywords))


def page(rows, number, size):
    start = max(0, (number - 1) * size)
    return rows[start:start + size]


def integer(text, default, low=None, high=None):
    try:
        value = int(text)
    except (TypeError, ValueError):
        return default
    if (low is not None and value < low) or (high is not None and value > high):
        return default
    return value


def error(status, message):
    return Reply(status, {"error": message})


def pdf(lines):
    """A small valid one-page PDF (Helvetica) carrying the given lines of text."""
    text = "BT /F1 12 Tf 50 760 Td 16 TL " + " ".join(
        "(%s) Tj T*" % l.replace("\\", "\\\\").replace("(", "\\(").replace(")", "\\)") for l in lines) + " ET"
    objects = ["<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
               "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
               "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
               "<< /Length %d >>\nstream\n%s\nendstream" % (len(text), text)]
    out, offsets = b"%PDF-1.4\n", []
    for number, body in enumerate(objects, 1):
        offsets.append(len(out))
        out += ("%d 0 obj\n%s\nendobj\n" % (number, body)).encode("latin-1")
    xref = len(out)
    out += ("xref\n0 %d\n0000000000 65535 f \n" % (len(objects) + 1)).encode("latin-1")
    out += "".join("%010d 00000 n \n" % o for o in offsets).encode("latin-1")
    out += ("trailer\n<< /Size %d /Root 1 0 R >>\nstartxref\n%d\n%%%%EOF\n" % (len(objects) + 1, xref)).encode("latin-1")
    return out
