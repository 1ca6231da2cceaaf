"""Stand-in for Ukraine's Prozorro public API (public.api.openprocurement.org/api/2.5/tenders: the modification feed and full tenders); answers are made in opp_national.py from data/opportunities/national.json."""
import opp_national

PREFIX = "prozorro"
handle = opp_national.prozorro
