"""Stand-in for Uruguay's ARCE OCDS service (www.comprasestatales.gub.uy/ocds: the RSS of recent releases, records, releases); answers are made in opp_national.py from data/opportunities/national.json."""
import opp_national

PREFIX = "arce"
handle = opp_national.arce
