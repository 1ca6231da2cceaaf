"""Stand-in for CanadaBuys open data (canadabuys.canada.ca/opendata/pub: the open tender notice file and the fiscal-year history files); answers are made in opp_national.py from data/opportunities/national.json."""
import opp_national

PREFIX = "canadabuys"
handle = opp_national.canadabuys
