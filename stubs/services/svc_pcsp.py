"""Stand-in for Spain's PCSP syndication (contrataciondelsectorpublico.gob.es sindicacion_643 Atom feed of contracting profiles); answers are made in opp_national.py from data/opportunities/national.json."""
import opp_national

PREFIX = "pcsp"
handle = opp_national.pcsp
