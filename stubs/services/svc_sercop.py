"""Stand-in for Ecuador's SERCOP open contracting API (datosabiertos.compraspublicas.gob.ec/PLATAFORMA/api: search_ocds and record); answers are made in opp_national.py from data/opportunities/national.json."""
import opp_national

PREFIX = "sercop"
handle = opp_national.sercop
