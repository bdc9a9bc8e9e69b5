#!/usr/bin/env python3
# Stand-in for the RFID tag reader, a serial device this machine lacks. It owns one end of a
# pseudo-terminal pair and links the other end at the port path given on its command line. It
# checks each command frame's layout and XOR checksum and answers it with a reply frame, and while
# verify mode is on it sends a tag frame for each tag given on its command line every half second.
# Like a serial line, it delivers each frame in two parts, the second a moment after the first.
# Usage: reader.py <port-path> [24-hex-character tag ...]
import os
import select
import sys
import time
import tty

HEADER = b"\x41\x41\x45"
FIRMWARE, VERIFY, TAG = 0x0201, 0x5002, 0x5001
SUCCESS, CHECKSUM_FAULT = 0, 2
FIRMWARE_VERSION = 1


def frame(code, payload):
    body = HEADER + bytes([0x01, code >> 8, code & 0xFF, 0x02, len(payload)])
    if payload:
        body += b"\x03" + bytes(payload)
    body += b"\x04"
    checksum = 0
    for byte in body:
        checksum ^= byte
    return body + bytes([checksum])


def send(master, frame):
    os.write(master, frame[:10])
    time.sleep(0.02)
    os.write(master, frame[10:])


def take_command(buffer):
    """Returns (code, data, checksum ok, frame size) of the first whole frame, or None."""
    if len(buffer) < 10:
        return None
    length = buffer[7]
    size = 8 + (length + 1 if length else 0) + 2
    if len(buffer) < size:
        return None
    data = bytes(buffer[9:9 + length]) if length else b""
    checksum = 0
    for byte in buffer[:size - 1]:
        checksum ^= byte
    return (buffer[4] << 8) + buffer[5], data, checksum == buffer[size - 1], size


def main():
    port, tags = sys.argv[1], [bytes.fromhex(tag) for tag in sys.argv[2:]]
    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(port):
        os.remove(port)
    os.symlink(os.ttyname(slave), port)
    os.close(slave)
    buffer, verifying, next_tags = bytearray(), False, 0.0
    while True:
        readable, _, _ = select.select([master], [], [], 0.1)
        if readable:
            try:
                buffer += os.read(master, 1024)
            except OSError:
                # No one holds the port open: wait for the next open.
                time.sleep(0.1)
        # Drop bytes until the buffer starts with a frame header and the markers it needs.
        while buffer and (buffer[:3] != HEADER[:len(buffer[:3])]
                          or (len(buffer) > 6 and (buffer[3] != 0x01 or buffer[6] != 0x02))):
            del buffer[0]
        command = take_command(buffer)
        while command:
            code, data, checksum_ok, size = command
            del buffer[:size]
            payload = [SUCCESS if checksum_ok else CHECKSUM_FAULT]
            if checksum_ok and code == FIRMWARE:
                payload += [0, 0, 0, FIRMWARE_VERSION]
            if checksum_ok and code == VERIFY:
                verifying = data == b"\x01"
            send(master, frame(code, payload))
            command = take_command(buffer)
        if verifying and time.monotonic() >= next_tags:
            for tag in tags:
                send(master, frame(TAG, [SUCCESS, 0] + list(tag)))
            next_tags = time.monotonic() + 0.5


if __name__ == "__main__":
    main()
