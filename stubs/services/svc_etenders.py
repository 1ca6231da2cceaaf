"""Stand-in for South Africa's eTenders OCDS API (ocds-api.etenders.gov.za/api/OCDSReleases, by date window and page; one release); answers are made in opp_national.py from data/opportunities/national.json."""
import opp_national

PREFIX = "etenders"
handle = opp_national.etenders
