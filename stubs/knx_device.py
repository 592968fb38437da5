#!/usr/bin/env python3
"""Stand-in for KNXnet/IP devices on this machine (no KNX hardware here).

Joins the KNXnet/IP multicast group 224.0.23.12:3671 on 127.0.0.1 and answers each
SEARCH_REQUEST / SEARCH_REQUEST_EXTENDED that comes from this machine with one SEARCH_RESPONSE
per device in the JSON list it is given, sent from 127.0.0.2, 127.0.0.3, ... to the request's
HPAI. The list is read again for every request, so editing it adds or removes devices.

usage: knx_device.py DEVICES.json
A device: {"name", "address": "1.1.0", "serial": 12 hex digits, "mac": "aa:bb:..",
"medium": TP1|PL110|RF|IP, "programming": bool, "services": [[family, version], ...],
"secured": [[family, version], ...]} (services, secured, medium and programming optional).
"""
import json
import socket
import struct
import sys

GROUP, PORT = "224.0.23.12", 3671
MEDIA = {"TP1": 0x02, "PL110": 0x04, "RF": 0x10, "IP": 0x20}


def dib(code, pairs):
    body = b"".join(bytes([family, version]) for family, version in pairs)
    return bytes([2 + len(body), code]) + body


def response(service, index, device):
    area, line, member = (int(x) for x in device["address"].split("."))
    info = (bytes([54, 0x01, MEDIA[device.get("medium", "TP1")], 1 if device.get("programming") else 0,
                   area << 4 | line, member, 0, 0])
            + bytes.fromhex(device["serial"]) + socket.inet_aton(GROUP)
            + bytes.fromhex(device["mac"].replace(":", ""))
            + device["name"].encode("latin-1")[:30].ljust(30, b"\0"))
    body = (bytes([8, 1]) + socket.inet_aton("127.0.0.%d" % (index + 2)) + struct.pack(">H", PORT)
            + info + dib(0x02, device.get("services", [[2, 1]])))
    if service == 0x020B and device.get("secured"):
        body += dib(0x06, device["secured"])
    return struct.pack(">BBHH", 0x06, 0x10, service + 1, 6 + len(body)) + body


def main():
    listener = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    listener.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    listener.bind(("", PORT))
    listener.setsockopt(socket.IPPROTO_IP, socket.IP_ADD_MEMBERSHIP, socket.inet_aton(GROUP) + socket.inet_aton("127.0.0.1"))
    print("ready", flush=True)
    while True:
        data, sender = listener.recvfrom(512)
        if len(data) < 14 or data[:2] != b"\x06\x10":
            continue
        service = struct.unpack(">H", data[2:4])[0]
        port = struct.unpack(">H", data[12:14])[0]
        target = (socket.inet_ntoa(data[8:12]), port) if port else sender
        if service not in (0x0201, 0x020B) or not target[0].startswith("127."):
            continue
        with open(sys.argv[1]) as f:
            devices = json.load(f)
        for index, device in enumerate(devices):
            with socket.socket(socket.AF_INET, socket.SOCK_DGRAM) as out:
                out.bind(("127.0.0.%d" % (index + 2), 0))
                out.sendto(response(service, index, device), target)


if __name__ == "__main__":
    main()
