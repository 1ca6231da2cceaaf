"""Stands in for the catalogue download service (CatalogueDownload.ManifestUrl/DownloadUrl, CatalogueDownloader's
trial vault at <base>/api/catalogue/vault/{manifest,download,unlock}).

Every call is a form post (protocol=3, device_id, device_name, key[, name, generation, device_public]). A paid
key (KK1.sub_..., not a trial key) gets the manifest of the four packs CatalogueDownload.AllowedPack allows and
downloads them; a trial key (KK1.sub_kktrial...) gets kk-hs.pack and the trial vault, whose key it unlocks only
for the device's own RSA key (RSA-OAEP with SHA-256). The packs are built here, once per run, from the small
text catalogues in data/catalogue/, in the formats the program's readers take: the sectioned catalogue text
(Data.ReadCatalogue), the HS sections (HsData), KKBRANDPACK with a SQLite parts book (HyundaiDelivery,
HyundaiCatalog), KKVERIFIED (VerifiedReplacementDelivery) and KKV1 (TrialVaultStream). The key check of the
real service (is the subscription paid?) is the licence server's; this one takes a well-formed key.
"""
import base64
import datetime
import gzip
import hashlib
import hmac
import json
import os
import re
import sqlite3
import tempfile

from serve import Reply, data_path

PREFIX = "catalogue"
DEVICE = re.compile(r"\A[0-9a-f]{64}\Z")
PAID = ["kk-cummins.pack", "kk-hs.pack", "kk-hyundai.pack", "kk-verified-replacements.pack"]
BUILT = {}  # name -> pack bytes; vault name -> (bytes, generation, key)


def text(name):
    with open(data_path("catalogue", name), encoding="utf-8") as f:
        return "".join(line for line in f if not line.startswith("# "))


def rows(name):
    return [line.rstrip("\n").split("\t") for line in text(name).splitlines(True) if line.strip()]


def sha(data):
    return hashlib.sha256(data).hexdigest()


def hyundai_pack():
    catalogues = [r for r in rows("hyundai.tsv") if r[0] == "catalogue"]
    assemblies = [r for r in rows("hyundai.tsv") if r[0] == "assembly"]
    book = [r for r in rows("hyundai.tsv") if r[0] == "row"]
    source = text("hyundai.tsv").encode("utf-8")
    generation = max(c[10] for c in catalogues).replace("-", "") + "01-" + sha(source)[:12]
    path = tempfile.mktemp(suffix=".sqlite")
    db = sqlite3.connect(path)
    db.executescript("""
        PRAGMA user_version=1;
        CREATE TABLE meta(key TEXT PRIMARY KEY, value TEXT);
        CREATE TABLE parts(pid INTEGER PRIMARY KEY, id TEXT, number_key TEXT, norm_key TEXT, display_number TEXT,
            description TEXT, context_title TEXT, flags INTEGER, status TEXT, row_count INTEGER, catalogue_count INTEGER,
            model_count INTEGER);
        CREATE TABLE catalogues(id INTEGER PRIMARY KEY, catalogue_code TEXT, machine_type TEXT, series TEXT, model TEXT,
            variant TEXT, model_display TEXT, serial_range TEXT, label TEXT, priority INTEGER, assembly_count INTEGER,
            row_count INTEGER, revision_raw TEXT, category_path TEXT);
        CREATE TABLE assemblies(id INTEGER PRIMARY KEY, catalogue_id INTEGER, system TEXT, group_number TEXT, title TEXT,
            first_row INTEGER, row_count INTEGER, assembly_key TEXT, state TEXT, reason TEXT, source_system_code TEXT);
        CREATE TABLE book_rows(id INTEGER PRIMARY KEY, assembly_id INTEGER, pid INTEGER, position TEXT, position_kind INTEGER,
            quantity TEXT, name TEXT, comment TEXT, raw_number TEXT, flags INTEGER, observation_id TEXT, row_type TEXT,
            source_file TEXT, source_table_index INTEGER, source_row_index INTEGER, position_raw TEXT, qty_raw TEXT,
            description_raw TEXT, annotation_raw TEXT, part_number_flag TEXT, serial_applicability_raw TEXT, note_text TEXT);
        CREATE TABLE part_catalogues(pid INTEGER, catalogue_id INTEGER);
        CREATE TABLE search_tokens(pid INTEGER, token TEXT);
        CREATE TABLE comment_numbers(row_id INTEGER, norm_key TEXT);
        CREATE TABLE catalogue_coverage(catalogue_id INTEGER, status TEXT, reason TEXT, observed_group_count INTEGER,
            failed_group_count INTEGER, scope_unknown INTEGER);
        CREATE TABLE coverage_evidence(source_key TEXT, proof_sha256 TEXT);
    """)
    catalogue_of = {a[1]: a[2] for a in assemblies}
    parts = {}
    for r in book:
        key = r[3].strip().upper()
        part = parts.setdefault(key, {"pid": len(parts) + 1, "name": r[4], "rows": 0, "catalogues": set()})
        part["rows"] += 1
        part["catalogues"].add(catalogue_of[r[1]])
    for key, p in parts.items():
        norm = re.sub("[^A-Z0-9]", "", key)
        pid_id = "part-" + sha(("HYUNDAI\n" + key).encode("utf-8"))
        db.execute("INSERT INTO parts VALUES(?,?,?,?,?,?,?,0,'listed',?,?,?)", (p["pid"], pid_id, key, norm, key, p["name"],
                   "", p["rows"], len(p["catalogues"]), len(p["catalogues"])))
        for c in sorted(p["catalogues"]):
            db.execute("INSERT INTO part_catalogues VALUES(?,?)", (p["pid"], int(c)))
        for token in sorted(set(re.findall(r"[^\W_]+", (p["name"] + " " + key).upper()))):
            db.execute("INSERT INTO search_tokens VALUES(?,?)", (p["pid"], token))
    for n, c in enumerate(catalogues):
        own = [a for a in assemblies if a[2] == c[1]]
        count = sum(1 for r in book if catalogue_of[r[1]] == c[1])
        db.execute("INSERT INTO catalogues VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,?)", (int(c[1]), c[2], c[3], c[4], c[5], c[6], c[7],
                   c[8], c[9], n, len(own), count, c[10], c[3] + "/" + c[5]))
        db.execute("INSERT INTO catalogue_coverage VALUES(?,'complete','',?,0,0)", (int(c[1]), len(own)))
        db.execute("INSERT INTO coverage_evidence VALUES(?,?)", ("books/" + c[2], sha("\t".join(c).encode("utf-8"))))
    row_id = 0
    for a in assemblies:
        own = [r for r in book if r[1] == a[1]]
        db.execute("INSERT INTO assemblies VALUES(?,?,?,?,?,?,?,?,'fetched','',?)", (int(a[1]), int(a[2]), a[3], a[4], a[5],
                   row_id + 1, len(own), a[2] + "/" + a[4], a[3]))
        for i, r in enumerate(own):
            row_id += 1
            key = r[3].strip().upper()
            db.execute("INSERT INTO book_rows VALUES(?,?,?,?,0,?,?,?,?,0,?,'part','hyundai.tsv',?,?,?,?,?,?,'1','',?)",
                       (row_id, int(a[1]), parts[key]["pid"], r[2], r[5], r[4], r[6], r[3], "obs-%d" % row_id, int(a[1]), i,
                        r[2], r[5], r[4], r[6], r[6]))
    counts = {t: db.execute("SELECT count(*) FROM " + t).fetchone()[0] for t in ("parts", "catalogues", "assemblies",
              "book_rows", "part_catalogues", "search_tokens", "comment_numbers", "catalogue_coverage", "coverage_evidence")}
    meta = {"schema_version": "1", "generation": generation, "brand": "HYUNDAI", "source_delivery_sha256": sha(source),
            "part_count": counts["parts"], "catalogue_count": counts["catalogues"], "assembly_count": counts["assemblies"],
            "book_row_count": counts["book_rows"], "part_catalogue_rows": counts["part_catalogues"],
            "token_rows": counts["search_tokens"], "comment_number_rows": counts["comment_numbers"],
            "folded_continuations": "0", "number_rule": "trim-upper", "norm_rule": "A-Z0-9", "system_labels_generic": "no",
            "collected": generation[:8], "builder": "stubs/services/svc_catalogue.py", "coverage_status": "complete",
            "raw_row_count": counts["book_rows"], "coverage_count": counts["catalogue_coverage"],
            "evidence_count": counts["coverage_evidence"]}
    meta = {k: str(v) for k, v in meta.items()}
    db.executemany("INSERT INTO meta VALUES(?,?)", sorted(meta.items()))
    db.commit()
    db.close()
    with open(path, "rb") as f:
        database = f.read()
    os.remove(path)
    manifest = json.dumps(dict(meta, pack_bytes=str(len(database)), pack_sha256=sha(database))).encode("utf-8")
    header = "KKBRANDPACK 1\nbrand\tHYUNDAI\ngeneration\t%s\nfile\tmanifest.json\t%d\t%s\nfile\thyundai.sqlite\t%d\t%s\nend\n" % (
        generation, len(manifest), sha(manifest), len(database), sha(database))
    return gzip.compress(header.encode("ascii") + manifest + database, mtime=0)


def verified_pack():
    claims = []
    for r in rows("verified.tsv"):
        claims.append({"id": r[0], "from_brand": r[1], "from_number": r[2], "to_brand": r[4], "to_number": r[5],
                       "relation": r[3], "approval": r[6], "source_url": r[7], "corroboration_url": "", "source_text": r[8],
                       "conditions_json": {"unconditional": True, "raw": "", "models": [], "serial_from": "",
                                           "serial_to": "", "effective_from": "", "effective_to": ""}})
    body = json.dumps(claims, ensure_ascii=False).encode("utf-8")
    generation = "g" + sha(body)[:16]
    manifest = json.dumps({"schema_version": 1, "generation": generation, "claims_file": "claims.json",
                           "claims_sha256": sha(body), "approved_count": len(claims)}).encode("utf-8")
    header = "KKVERIFIED 1\ngeneration\t%s\nfile\tmanifest.json\t%d\t%s\nfile\tclaims.json\t%d\t%s\nend\n" % (
        generation, len(manifest), sha(manifest), len(body), sha(body))
    return gzip.compress(header.encode("ascii") + manifest + body, mtime=0)


def pack(name):
    if name not in BUILT:
        if name == "kk-cummins.pack":
            BUILT[name] = gzip.compress(text("cummins.txt").encode("utf-8"), mtime=0)
        elif name == "kk-hs.pack":
            BUILT[name] = gzip.compress(text("hs.txt").encode("utf-8"), mtime=0)
        elif name == "kk-hyundai.pack":
            BUILT[name] = hyundai_pack()
        else:
            BUILT[name] = verified_pack()
    return BUILT[name]


# --- the trial vault: KKV1 = "KKV1" | nonce | chunks (length with the last-chunk bit | AES-256-CBC | HMAC tag) ---

SBOX = []


def aes_encrypt_cbc(key, iv, plain):
    if not SBOX:
        inverse, p, q = [0] * 256, 1, 1
        for _ in range(255):  # the S-box from the multiplicative inverse in GF(2^8) and the affine map
            p ^= (p << 1) ^ (0x1B if p & 0x80 else 0)
            p &= 0xFF
            q ^= q << 1
            q ^= q << 2
            q ^= q << 4
            q &= 0xFF
            q ^= 0x09 if q & 0x80 else 0
            inverse[p] = q
        inverse[0] = 0
        for x in range(256):
            b = inverse[x] if x else 0
            SBOX.append(b ^ ((b << 1 | b >> 7) & 0xFF) ^ ((b << 2 | b >> 6) & 0xFF) ^ ((b << 3 | b >> 5) & 0xFF)
                        ^ ((b << 4 | b >> 4) & 0xFF) ^ 0x63)
    words = [list(key[i:i + 4]) for i in range(0, 32, 4)]
    rcon = 1
    for i in range(8, 60):
        t = list(words[i - 1])
        if i % 8 == 0:
            t = [SBOX[t[1]] ^ rcon, SBOX[t[2]], SBOX[t[3]], SBOX[t[0]]]
            rcon = (rcon << 1) ^ (0x11B if rcon & 0x80 else 0)
        elif i % 8 == 4:
            t = [SBOX[b] for b in t]
        words.append([a ^ b for a, b in zip(words[i - 8], t)])
    keys = [sum(words[r * 4:r * 4 + 4], []) for r in range(15)]
    xt = lambda a: ((a << 1) ^ 0x1B) & 0xFF if a & 0x80 else a << 1
    pad = 16 - len(plain) % 16
    plain = plain + bytes([pad]) * pad
    out, prev = bytearray(), list(iv)
    for at in range(0, len(plain), 16):
        s = [a ^ b ^ k for a, b, k in zip(plain[at:at + 16], prev, keys[0])]
        for r in range(1, 15):
            s = [SBOX[b] for b in s]
            s = [s[(i + 4 * (i % 4)) % 16] for i in range(16)]  # ShiftRows on the column-major state
            if r < 14:
                m = []
                for c in range(4):
                    a = s[4 * c:4 * c + 4]
                    m += [xt(a[0]) ^ xt(a[1]) ^ a[1] ^ a[2] ^ a[3], a[0] ^ xt(a[1]) ^ xt(a[2]) ^ a[2] ^ a[3],
                          a[0] ^ a[1] ^ xt(a[2]) ^ xt(a[3]) ^ a[3], xt(a[0]) ^ a[0] ^ a[1] ^ a[2] ^ xt(a[3])]
                s = m
            s = [a ^ k for a, k in zip(s, keys[r])]
        out += bytes(s)
        prev = s
    return bytes(out)


def mac(key, *parts):
    return hmac.new(key, b"".join(parts), hashlib.sha256).digest()


def vault(name):
    if name not in BUILT:
        plain = gzip.compress((text("cummins.txt") + text("cummins-vault.txt")).encode("utf-8"), mtime=0)
        generation = "v1-" + sha(plain)[:32]
        key = os.urandom(32)
        encryption, authentication = mac(key, b"KKV1 encryption"), mac(key, b"KKV1 authentication")
        context, nonce = (name + "\0" + generation + "\0").encode("utf-8"), os.urandom(16)
        out, chunk, index = bytearray(b"KKV1" + nonce), 512, 0
        for at in range(0, len(plain), chunk):
            position = index.to_bytes(8, "big")
            cipher = aes_encrypt_cbc(encryption, mac(authentication, b"iv", nonce, position)[:16], plain[at:at + chunk])
            head = (len(cipher) | (0x80000000 if at + chunk >= len(plain) else 0)).to_bytes(4, "big")
            out += head + cipher + mac(authentication, context, nonce, position, head, cipher)
            index += 1
        BUILT[name] = (bytes(out), generation, key)
    return BUILT[name]


def der(data, at):
    """One DER element at `at`: (tag, body start, end)."""
    tag, length, at = data[at], data[at + 1], at + 2
    if length & 0x80:
        count = length & 0x7F
        length, at = int.from_bytes(data[at:at + count], "big"), at + count
    return tag, at, at + length


def wrap(key, spki):
    """RSA-OAEP (SHA-256, MGF1-SHA-256, empty label) of the vault key for the device's public key."""
    _, body, _ = der(spki, 0)
    _, algorithm, after = der(spki, body)
    tag, bits, _ = der(spki, after)
    if tag != 3 or spki[algorithm:algorithm + 11] != bytes.fromhex("06092a864886f70d010101"):
        raise ValueError("not an RSA public key")
    _, seq, _ = der(spki, bits + 1)
    _, n_at, n_end = der(spki, seq)
    _, e_at, e_end = der(spki, n_end)
    n, e = int.from_bytes(spki[n_at:n_end], "big"), int.from_bytes(spki[e_at:e_end], "big")
    size = (n.bit_length() + 7) // 8
    if size < 256:
        raise ValueError("device key too small")
    h = hashlib.sha256(b"").digest()
    block = h + b"\0" * (size - len(key) - 2 * len(h) - 2) + b"\1" + key
    seed = os.urandom(len(h))
    mgf = lambda s, n_: b"".join(hashlib.sha256(s + i.to_bytes(4, "big")).digest() for i in range((n_ + 31) // 32))[:n_]
    masked = bytes(a ^ b for a, b in zip(block, mgf(seed, len(block))))
    masked_seed = bytes(a ^ b for a, b in zip(seed, mgf(masked, len(h))))
    m = int.from_bytes(b"\0" + masked_seed + masked, "big")
    return pow(m, e, n).to_bytes(size, "big")


def b64url(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode("ascii")


def handle(req):
    if req.method != "POST":
        return Reply(405, "POST only", "text/plain")
    form = req.form()
    key = form.get("key", "")
    if form.get("protocol") != "3" or not DEVICE.match(form.get("device_id", "")):
        return Reply(400, "INVALID_DEVICE", "text/plain")
    if not key.startswith("KK1.sub_") or len(key) > 256:
        return Reply(403, "DENIED", "text/plain")
    trial = key.startswith("KK1.sub_kktrial")
    offered = ["kk-hs.pack"] if trial else PAID
    if req.path == "/api/catalogue/manifest":
        return Reply(200, {"packs": [{"name": n, "bytes": len(pack(n)), "sha256": sha(pack(n))} for n in offered]})
    if req.path == "/api/catalogue/download":
        name = form.get("name", "")
        if name not in offered:
            return Reply(404, "UNKNOWN_PACK", "text/plain")
        return Reply(200, pack(name), "application/octet-stream")
    if not req.path.startswith("/api/catalogue/vault/"):
        return Reply(404, "UNAVAILABLE", "text/plain")
    if not trial:
        return Reply(403, "DENIED", "text/plain")  # the vault is the trial's catalogue
    data, generation, secret = vault("cummins")
    route = req.path[len("/api/catalogue/vault/"):]
    if route == "manifest":
        return Reply(200, {"packs": [{"name": "cummins", "generation": generation, "bytes": len(data), "sha256": sha(data)}]})
    if form.get("name") != "cummins" or form.get("generation") != generation:
        return Reply(404, "UNKNOWN_PACK", "text/plain")
    if route == "download":
        return Reply(200, data, "application/octet-stream")
    if route == "unlock":
        try:
            spki = base64.urlsafe_b64decode(form.get("device_public", "") + "==")
            wrapped = wrap(secret, spki)
        except (ValueError, IndexError):
            return Reply(400, "INVALID_DEVICE", "text/plain")
        return Reply(200, {"name": "cummins", "generation": generation, "wrappedKey": b64url(wrapped)})
    return Reply(404, "UNAVAILABLE", "text/plain")
