#!/usr/bin/env python3
# Stand-in for BCI2000's P300 speller side of a dralaRo speller session, on loopback UDP.
# BCI2000 is a host program and is not rebuilt here. Start it after dralaRo:
#   it listens on 9051 and prints the commands that arrive (PauseApplication, SpellerMenu,
#   Running), answering each "PauseApplication 0" with the same text to 9050;
#   it sends one datagram to 9050 when it starts (the trials begin);
#   each line typed on its standard input (a letter of "abcdefghilmnopqrstuvz" or an area
#   index) goes to 9052 as "Selection <line>".
import socket
import sys
import threading

HOST = "127.0.0.1"

commands = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
commands.bind((HOST, 9051))
out = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)


def listen():
    while True:
        data, _ = commands.recvfrom(1024)
        text = data.decode("ascii")
        print("<- " + text.strip(), flush=True)
        if "PauseApplication 0" in text:
            out.sendto(data, (HOST, 9050))


threading.Thread(target=listen, daemon=True).start()
out.sendto(b"Running 1\n", (HOST, 9050))
for line in sys.stdin:
    if line.strip():
        out.sendto(("Selection " + line.strip() + "\n").encode("ascii"), (HOST, 9052))
