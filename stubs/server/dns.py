#!/usr/bin/env python3
# Stand-in for the public DNS servers of the DNS test: a responder on 127.0.0.1 (port 53 unless
# given as the first argument) that answers every A question with 127.0.0.1 and every other
# question with an empty answer. Each query is logged to $WIN32_STUB_LOG.
import os, socket, struct, sys


def log(line):
    path = os.environ.get("WIN32_STUB_LOG")
    if path:
        with open(path, "a") as f:
            f.write(line + "\n")


def question(packet):
    labels, i = [], 12
    while packet[i]:
        labels.append(packet[i + 1:i + 1 + packet[i]].decode("ascii", "replace"))
        i += 1 + packet[i]
    qtype = struct.unpack(">H", packet[i + 1:i + 3])[0]
    return ".".join(labels), qtype, i + 5


def answer(packet):
    name, qtype, end = question(packet)
    log("dns query %s type %d" % (name, qtype))
    records = b""
    if qtype == 1:
        records = b"\xc0\x0c" + struct.pack(">HHIH", 1, 1, 60, 4) + socket.inet_aton("127.0.0.1")
    header = packet[:2] + struct.pack(">HHHHH", 0x8180, 1, 1 if records else 0, 0, 0)
    return header + packet[12:end] + records


def main():
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 53
    s = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    s.bind(("127.0.0.1", port))
    print("dns stand-in on 127.0.0.1:%d" % port, flush=True)
    while True:
        packet, peer = s.recvfrom(512)
        try:
            s.sendto(answer(packet), peer)
        except Exception as e:
            log("dns bad query: %s" % e)


main()
