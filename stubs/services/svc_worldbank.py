"""Stand-in for the World Bank procurement notices API (search.worldbank.org/api/v2/procnotices); answers are made in opp_national.py from data/opportunities/national.json."""
import opp_national

PREFIX = "worldbank"
handle = opp_national.worldbank
