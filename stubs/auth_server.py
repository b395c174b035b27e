#!/usr/bin/env python3
# Stand-in for the authentication server the service asks about user logins (UDP).
# It answers each request of the service (old form: type 1, id big-endian, name length, name;
# full-info form: type 45, id little-endian, name TLV 12, device ID TLV 10) with the matching
# response (type 2 with result byte; type 46 with result TLV 44 "0"/"1"): accepted (0) when the
# name is in the list given (a file, one name a line, or names as arguments), refused (1) otherwise.
import argparse, os, socket

p = argparse.ArgumentParser(description="authentication server stand-in")
p.add_argument("names", nargs="*", help="accepted user names, or a file of them (one a line)")
p.add_argument("--host", default="127.0.0.1")
p.add_argument("--port", type=int, default=5055)
p.add_argument("--encoding", default="utf-16-le", help="WatcherEncoding: utf-8, utf-16-le, utf-16-be")
a = p.parse_args()

def accepted():
    names = []
    for n in a.names:  # a file is read again for each request
        names += [l.strip() for l in open(n)] if os.path.isfile(n) else [n]
    return {n for n in names if n}

def tlvs(data, i):
    out = {}
    while i + 2 <= len(data):
        tag, ln = data[i], data[i + 1]
        out[tag] = data[i + 2:i + 2 + ln].decode(a.encoding, "replace")
        i += 2 + ln
    return out

s = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
s.bind((a.host, a.port))
print("authentication server stand-in on %s:%d" % (a.host, a.port), flush=True)
while True:
    data, peer = s.recvfrom(2048)
    if len(data) >= 4 and data[0] == 1:
        name = data[4:4 + data[3]].decode(a.encoding, "replace")
        res = 0 if name in accepted() else 1
        reply = bytes([2, data[1], data[2], res])
    elif len(data) >= 3 and data[0] == 45:
        t = tlvs(data, 3)
        name = t.get(12, "")
        res = 0 if name in accepted() else 1
        v = str(res).encode(a.encoding)
        reply = bytes([46, data[1], data[2], 44, len(v)]) + v
    else:
        print("unknown request from %s: %s" % (peer, data.hex()), flush=True)
        continue
    print("request %d for %r (id %s) from %s:%d -> %s" % (data[0], name, t.get(10, "") if data[0] == 45 else "",
          peer[0], peer[1], "accepted" if res == 0 else "refused"), flush=True)
    s.sendto(reply, peer)
