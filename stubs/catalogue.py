#!/usr/bin/env python3
# Small working replacement for the iTunes and Deezer search services, for ArtworkLookup.
#   python3 stubs/catalogue.py PORT
# serves on 127.0.0.1:PORT the tracks of catalogue.json and the covers beside it:
#   /itunes/search?term=&entity=song|album&country=&limit=   (ARTWORK_ITUNES_URL)
#   /deezer/search?q=&limit=                                 (ARTWORK_DEEZER_URL)
#   /covers/SIZE/FILE                                        the cover FILE, whatever SIZE says
# Brought to lowercase letters and digits without accents, a word matches where it is a word of the
# entry's fields, and a field's value in q (artist:"…" track:"…" album:"…") where it stands in that field.
import json
import os
import re
import sys
import unicodedata
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

HERE = os.path.dirname(os.path.abspath(__file__))
with open(os.path.join(HERE, "catalogue.json"), encoding="utf-8") as f:
    TRACKS = json.load(f)
PORT = int(sys.argv[1])
BASE = f"http://127.0.0.1:{PORT}/covers"
FIELDS = {"artist": "artist", "track": "title", "album": "album"}


def plain(s):
    return "".join(c.lower() for c in unicodedata.normalize("NFD", s)
                   if unicodedata.category(c) != "Mn" and c.isalnum())


def words_match(words, track):
    entry_words = {plain(w) for k in ("title", "artist", "album") for w in track[k].split()}
    return all(plain(w) in entry_words for w in words)


def itunes(args):
    entity = args.get("entity", "song")
    results = []
    for t in TRACKS:
        if not words_match(args.get("term", "").split(), t):
            continue
        if entity == "album" and any(r["collectionName"] == t["album"] for r in results):
            continue
        r = {"artistName": t["artist"], "collectionName": t["album"],
             "artworkUrl100": f"{BASE}/100x100bb/{t['cover']}"}
        if entity == "song":
            r["trackName"] = t["title"]
        results.append(r)
    return results


def deezer(args):
    q = args.get("q", "")
    filters = re.findall(r'(\w+):"([^"]*)"', q)
    if filters:
        match = lambda t: all(plain(v) in plain(t[FIELDS.get(k, k)]) for k, v in filters)
    else:
        match = lambda t: words_match(q.split(), t)
    return [{"title": t["title"], "artist": {"name": t["artist"]},
             "album": {"title": t["album"], "cover_medium": f"{BASE}/250x250/{t['cover']}",
                       "cover_xl": f"{BASE}/1000x1000/{t['cover']}"}}
            for t in TRACKS if match(t)]


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        args = {k: v[0] for k, v in parse_qs(url.query).items()}
        parts = url.path.strip("/").split("/")
        covers = {t["cover"] for t in TRACKS}
        if url.path in ("/itunes/search", "/deezer/search"):
            key, found = ("results", itunes(args)) if parts[0] == "itunes" else ("data", deezer(args))
            body = {key: found[:int(args.get("limit", 50))]}
            self.send(200, "application/json", json.dumps(body).encode())
        elif len(parts) == 3 and parts[0] == "covers" and parts[2] in covers:
            with open(os.path.join(HERE, parts[2]), "rb") as f:
                self.send(200, "image/png", f.read())
        else:
            self.send(404, "text/plain", b"not found")

    def send(self, status, kind, body):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
