"""Stand-in for Colombia's SECOP II processes on datos.gov.co (Socrata dataset p6dx-8zbt, filtered by its SoQL where clause); answers are made in opp_national.py from data/opportunities/national.json."""
import opp_national

PREFIX = "secop"
handle = opp_national.secop
