"""Stand-in for the UK's Find a Tender OCDS API (www.find-tender.service.gov.uk/api/1.0: release packages by update window with a cursor, record packages); answers are made in opp_national.py from data/opportunities/national.json."""
import opp_national

PREFIX = "find-tender"
handle = opp_national.find_tender
