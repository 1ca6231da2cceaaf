"""Stand-in for France's BOAMP open data (www.boamp.fr Opendatasoft dataset boamp records, filtered by its where clause); answers are made in opp_national.py from data/opportunities/national.json."""
import opp_national

PREFIX = "boamp"
handle = opp_national.boamp
