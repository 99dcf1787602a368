#!/usr/bin/env python3
"""Plain stand-in for a logger device on the network (the real device is outside hardware).

It announces a device name to the program's UDP listener the way the program reads it: bytes
0..19 of a datagram are a header the program skips, bytes 20.. up to the first NUL are the name
(UTF-8); the sender's IP becomes the device address. It sends from a loopback address (127.0.0.2,
127.0.0.3, ...) so that an FTP server bound to that address serves the device's files.

Usage: python3 announce.py --name LOG-0042 --source 127.0.0.2 [--count 3] [--interval 5]
"""
import argparse
import socket
import struct
import time

parser = argparse.ArgumentParser()
parser.add_argument("--name", default="LOG-0042")
parser.add_argument("--source", default="127.0.0.2")
parser.add_argument("--port", type=int, default=22123)
parser.add_argument("--count", type=int, default=3)
parser.add_argument("--interval", type=float, default=5.0)
args = parser.parse_args()

with socket.socket(socket.AF_INET, socket.SOCK_DGRAM) as sender:
    sender.bind((args.source, 0))
    for sequence in range(args.count):
        header = b"ANNC" + struct.pack("<I", sequence) + bytes(12)
        sender.sendto(header + args.name.encode("utf-8") + b"\0", ("127.0.0.1", args.port))
        if sequence + 1 < args.count:
            time.sleep(args.interval)
