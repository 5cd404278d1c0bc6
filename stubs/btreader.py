#!/usr/bin/env python3
"""Stand-in for the Bluetooth/wired card sender on a serial port: a pseudo-terminal linked at LINK
(a name Mono lists as a port, e.g. /dev/ttyUSB9).
MODE wired answers "BT" with "MAC:<MAC>"; MODE bridge answers AT, AT+DISC?, AT+CONN0, AT+DISCON.
Framed data (FB BF count index len payload xor) is joined until index = count; the first payload
byte is the command: 01 read card, 02 write card (the rest is the new card), 03 read records
(one 10-byte record per write), 04 clear card; others get a status frame.
Usage: btreader.py LINK MAC MODE [CARDHEX]"""
import os, sys, tty

link, mac, mode = sys.argv[1:4]
card = bytes.fromhex(sys.argv[4] if len(sys.argv) > 4 else "00" * 16)
records = []
linked = False


def frame(body):
    check = 0
    for b in body:
        check ^= b
    return body + bytes([check]) + b"\r\n"


def status():
    n = len(card) + 1
    return frame(bytes([0xBB, 0xDD, 0x00, 0x0E, 0, 0, 0, 0, n, 0]) + card)


def command(payload):
    global card
    if payload[0] == 0x01:
        return frame(bytes([0xFA, 0xAF, len(card)]) + card)
    if payload[0] == 0x02:
        card = payload[1:]
        records.append((card + bytes(10))[:10])
    elif payload[0] == 0x03:
        return frame(bytes([0xFA, 0xAF, len(records)]) + b"".join(records))
    elif payload[0] == 0x04:
        card = bytes(len(card))
    return status()


def text(line):
    global linked
    if mode == "wired":
        return "MAC:%s\r\n" % mac if line == "BT" else ""
    if line == "AT":
        return "Connected\r\n" if linked else "OK\r\n"
    if line == "AT+DISC?":
        return "Devices Found 1\r\nDevice 0 : 0x%s\r\n" % mac
    if line == "AT+CONN0":
        linked = True
        return "Connected\r\n"
    if line == "AT+DISCON":
        linked = False
        return "Disconnect\r\n"
    return ""


master, slave = os.openpty()
tty.setraw(slave)
if os.path.lexists(link):
    os.remove(link)
os.symlink(os.ttyname(slave), link)
buf = b""
payload = b""
while True:
    buf += os.read(master, 1024)
    while buf:
        if buf[:2] == b"\xfb\xbf":
            if len(buf) < 5 or len(buf) < 6 + buf[4]:
                break
            count, index, length = buf[2], buf[3], buf[4]
            payload += buf[5:5 + length]
            buf = buf[6 + length:]
            if index == count:
                os.write(master, command(payload))
                payload = b""
        elif b"\r\n" in buf:
            line, buf = buf.split(b"\r\n", 1)
            os.write(master, text(line.decode("latin-1")).encode("latin-1"))
        else:
            break
