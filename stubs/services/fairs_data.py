"""Shared reading of data/fairs/ for the Trade Fairs stand-ins (svc_fairs_feed, svc_directories, svc_websites,
svc_fair_updates): the editions, the exhibitors and their listings, and the clock the feeds stamp with."""
import json
from datetime import datetime, timedelta, timezone

from serve import data_path


def load(name):
    with open(data_path("fairs", name), encoding="utf-8") as handle:
        return json.load(handle)


def stamp(moment):
    return moment.strftime("%Y-%m-%dT%H:%M:%SZ")


def generated():
    """The feeds' generation time: the current hour, so one hour's answers are byte-identical."""
    now = datetime.now(timezone.utc).replace(minute=0, second=0, microsecond=0)
    return now - timedelta(minutes=1)


def not_after(text, limit):
    """A stored verification time, but never later than the feed that carries it."""
    return min(text, stamp(limit))


def listed(edition_id):
    """(exhibitor, listing) pairs of one edition, in the data's order."""
    return [(e, e["listings"][edition_id]) for e in load("exhibitors.json") if edition_id in e.get("listings", {})]


def matches(exhibitor, term):
    """The directories' keyword match: company name, brands or categories contain the term."""
    term = (term or "").strip().lower()
    fields = [exhibitor["name"]] + exhibitor.get("brands", []) + exhibitor.get("categories", [])
    return term != "" and any(term in f.lower() for f in fields)
