#!/usr/bin/env python3
# Plain stand-in for the Discord desktop app's local pipe discord-ipc-0, for DiscordPresence.
# Off Windows, .NET's NamedPipeClientStream connects to the Unix socket CoreFxPipe_discord-ipc-0 in
# the temp folder ($TMPDIR, else /tmp): this listens there, answers the handshake with READY and each
# SET_ACTIVITY with the activity, and prints each activity it receives as one JSON line.
# Frames: opcode and body length (little-endian Int32 each), then the UTF-8 JSON body.
import json
import os
import socket
import struct

PATH = os.path.join(os.environ.get("TMPDIR", "/tmp"), "CoreFxPipe_discord-ipc-0")


def read_exactly(conn, n):
    data = b""
    while len(data) < n:
        chunk = conn.recv(n - len(data))
        if not chunk:
            raise EOFError
        data += chunk
    return data


def send(conn, op, body):
    data = json.dumps(body).encode()
    conn.sendall(struct.pack("<ii", op, len(data)) + data)


if os.path.exists(PATH):
    os.remove(PATH)
server = socket.socket(socket.AF_UNIX)
server.bind(PATH)
server.listen()
print("listening", flush=True)
while True:
    conn, _ = server.accept()
    with conn:
        try:
            while True:
                op, length = struct.unpack("<ii", read_exactly(conn, 8))
                body = json.loads(read_exactly(conn, length))
                if op == 0:
                    send(conn, 1, {"cmd": "DISPATCH", "evt": "READY", "data": {"v": 1}})
                elif body.get("cmd") == "SET_ACTIVITY":
                    activity = body["args"]["activity"]
                    print(json.dumps(activity), flush=True)
                    send(conn, 1, {"cmd": "SET_ACTIVITY", "evt": None, "data": activity,
                                   "nonce": body.get("nonce")})
        except (EOFError, ConnectionError):
            pass
