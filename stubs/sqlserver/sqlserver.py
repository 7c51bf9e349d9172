#!/usr/bin/python3
"""Stand-in for a SQL Server with Service Broker, which cannot be had on these machines.

A small TDS server on 127.0.0.1 (port from its argument, default 14330) that SBClient and SBServer log in to
without encryption (Encrypt=false) and that runs, in memory, the three procedures of
002_Utility/src/_SQL/SqlServerServiceBroker.sql as SBClient and SBServer call them (sp_executesql RPCs):
  uspQSend  @queueName, @content, @answer out   waits until the request is answered, or times out (NULL)
  uspQRead  @queueName, @content out, @handle out   waits a few seconds for a request (NULLs when none came)
  uspQReply @replyId, @reply                    hands the reply to the waiting sender
followed by a `select name=@var` or `name=isnull(@var, '')` list. Anything else is refused with an error.
Any login is accepted. Python's standard library only.

    python3 stubs/sqlserver/sqlserver.py 14330
"""
import queue
import re
import socketserver
import struct
import sys
import threading
import uuid

SEND_TIMEOUT = 60     # seconds, as uspQSend's WAITFOR
READ_TIMEOUT = 5      # seconds, as uspQRead's WAITFOR
PACKET_SIZE = 4096
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])   # Latin1_General_CI_AS, code page 1252

queues = {}           # queue name -> queue.Queue of (content, handle)
conversations = {}    # handle -> [event, reply]
lock = threading.Lock()


class Refused(Exception):
    pass


def b_varchar(text):
    return bytes([len(text)]) + text.encode("utf-16-le")


def us_varchar(text):
    return struct.pack("<H", len(text)) + text.encode("utf-16-le")


def env_change(kind, new, old=b""):
    body = bytes([kind]) + new + old
    return b"\xE3" + struct.pack("<H", len(body)) + body


def done(token, status=0, count=0):
    return bytes([token]) + struct.pack("<HHQ", status, 0xC1, count)


def error(message):
    body = struct.pack("<iBB", 50000, 1, 16) + us_varchar(message) + b_varchar("stand-in") + b_varchar("") + struct.pack("<i", 1)
    return b"\xAA" + struct.pack("<H", len(body)) + body


def result_set(columns):
    """COLMETADATA and one ROW of nvarchar(max) columns: [(name, value or None)]."""
    data = b"\x81" + struct.pack("<H", len(columns))
    row = b"\xD1"
    for name, value in columns:
        data += struct.pack("<IHBH", 0, 0x0001, 0xE7, 0xFFFF) + COLLATION + b_varchar(name)
        if value is None:
            row += b"\xFF" * 8
        else:
            encoded = value.encode("utf-16-le")
            row += struct.pack("<Q", len(encoded)) + (struct.pack("<I", len(encoded)) + encoded if encoded else b"") + b"\0\0\0\0"
    return data + row + done(0xFF, 0x0011, 1)


class Reader:
    def __init__(self, data):
        self.data, self.pos = data, 0

    def take(self, count):
        self.pos += count
        return self.data[self.pos - count:self.pos]

    def unpack(self, fmt):
        return struct.unpack(fmt, self.take(struct.calcsize(fmt)))[0]

    def text(self, count):
        return self.take(count * 2).decode("utf-16-le")

    def value(self):
        """One parameter's TYPE_INFO and value, as text or None."""
        kind = self.unpack("B")
        if kind in (0xE7, 0xA7, 0xEF, 0xAF):           # nvarchar, varchar, nchar, char
            size = self.unpack("<H")
            self.take(5)
            decode = (lambda b: b.decode("utf-16-le")) if kind in (0xE7, 0xEF) else (lambda b: b.decode("cp1252"))
            if size == 0xFFFF:
                total = self.unpack("<Q")
                if total == 0xFFFFFFFFFFFFFFFF:
                    return None
                chunks = b""
                while (length := self.unpack("<I")) != 0:
                    chunks += self.take(length)
                return decode(chunks)
            length = self.unpack("<H")
            return None if length == 0xFFFF else decode(self.take(length))
        if kind == 0x26:                                 # intn
            self.take(1)
            length = self.unpack("B")
            return None if length == 0 else str(int.from_bytes(self.take(length), "little", signed=True))
        raise Refused("parameter type 0x%02X is not supported" % kind)


def rpc_parameters(payload):
    """The statement and named parameters of an sp_executesql RPC."""
    reader = Reader(payload)
    reader.take(reader.unpack("<I") - 4)                # ALL_HEADERS
    name_length = reader.unpack("<H")
    procedure = reader.unpack("<H") if name_length == 0xFFFF else reader.text(name_length)
    if procedure not in (10, "sp_executesql"):
        raise Refused("only sp_executesql is served")
    reader.take(2)
    values = []
    while reader.pos < len(reader.data):
        name = reader.text(reader.unpack("B"))
        reader.take(1)
        values.append((name.lower(), reader.value()))
    return values[0][1], dict(values[2:])


def uspQSend(name, content):
    handle = str(uuid.uuid4()).upper()
    event = threading.Event()
    with lock:
        conversations[handle] = [event, None]
        waiting = queues.setdefault(name, queue.Queue())
    waiting.put((content, handle))
    event.wait(SEND_TIMEOUT)
    with lock:
        return [conversations.pop(handle)[1]]


def uspQRead(name):
    with lock:
        waiting = queues.setdefault(name, queue.Queue())
    try:
        return list(waiting.get(timeout=READ_TIMEOUT))
    except queue.Empty:
        return [None, None]


def uspQReply(handle, reply):
    with lock:
        if handle not in conversations:
            raise Refused("conversation handle %s not found" % handle)
        conversations[handle][1] = reply
        conversations[handle][0].set()
    return []


PROCEDURES = {"uspqsend": (uspQSend, 2), "uspqread": (uspQRead, 1), "uspqreply": (uspQReply, 2)}


def run(statement, variables):
    """Runs `exec <procedure> <arguments>` and an optional select of variables; returns the token stream."""
    found = re.search(r"\bexec\s+(\w+)\s+([^;]*)", statement, re.I)
    if not found or found.group(1).lower() not in PROCEDURES:
        raise Refused("statement not supported by the stand-in: " + statement)
    procedure, inputs = PROCEDURES[found.group(1).lower()]
    arguments = [a.split()[0].lower() for a in found.group(2).split(",")]
    if any(a not in variables for a in arguments[:inputs]):
        raise Refused("missing parameters for " + found.group(1))
    outputs = procedure(*[variables[a] for a in arguments[:inputs]])
    variables.update(zip(arguments[inputs:], outputs))
    tokens = b""
    select = re.search(r"\bselect\s+(.*)$", statement, re.I | re.S)
    if select:
        columns = []
        for name, nullable, default, plain in re.findall(
                r"(\w+)\s*=\s*(?:isnull\(\s*(@\w+)\s*,\s*'([^']*)'\s*\)|(@\w+))", select.group(1), re.I):
            value = variables.get((nullable or plain).lower())
            columns.append((name, default if nullable and value is None else value))
        tokens = result_set(columns)
    return tokens + b"\x79" + struct.pack("<i", 0) + done(0xFE)


class Connection(socketserver.BaseRequestHandler):
    def read_message(self):
        kind, payload = None, b""
        while True:
            header = self.receive(8)
            if not header:
                return None, None
            kind, status, length = struct.unpack(">BBH", header[:4])
            payload += self.receive(length - 8)
            if status & 0x01:
                return kind, payload

    def receive(self, count):
        data = b""
        while len(data) < count:
            chunk = self.request.recv(count - len(data))
            if not chunk:
                return b""
            data += chunk
        return data

    def send_message(self, kind, payload):
        step = PACKET_SIZE - 8
        for number, start in enumerate(range(0, max(len(payload), 1), step)):
            chunk = payload[start:start + step]
            last = start + step >= len(payload)
            self.request.sendall(struct.pack(">BBHHBB", kind, 1 if last else 0, len(chunk) + 8, 0, (number + 1) % 256, 0) + chunk)

    def handle(self):
        while True:
            kind, payload = self.read_message()
            if kind is None:
                return
            if kind == 0x12:        # PRELOGIN: version, encryption not supported, no instance, no MARS
                options = [(0, bytes([15, 0, 0x07, 0xD0, 0, 0])), (1, b"\x02"), (2, b"\x00"), (4, b"\x00")]
                offset = len(options) * 5 + 1
                head, body = b"", b""
                for token, data in options:
                    head += struct.pack(">BHH", token, offset + len(body), len(data))
                    body += data
                self.send_message(0x04, head + b"\xFF" + body)
            elif kind == 0x10:      # LOGIN7: any login is accepted
                ack = b"\x01" + bytes([0x74, 0, 0, 4]) + b_varchar("Stand-in SQL Server") + bytes([15, 0, 0, 0])
                self.send_message(0x04, env_change(1, b_varchar("master"), b_varchar("master"))
                                  + env_change(7, bytes([5]) + COLLATION, b"\x00")
                                  + env_change(2, b_varchar("us_english"), b_varchar(""))
                                  + env_change(4, b_varchar(str(PACKET_SIZE)), b_varchar(str(PACKET_SIZE)))
                                  + b"\xAD" + struct.pack("<H", len(ack)) + ack + done(0xFD))
            elif kind == 0x06:      # ATTENTION
                self.send_message(0x04, done(0xFD, 0x0020))
            elif kind == 0x03:      # RPC
                try:
                    self.send_message(0x04, run(*rpc_parameters(payload)))
                except Refused as e:
                    self.send_message(0x04, error(str(e)) + done(0xFE, 0x0002))
            else:
                self.send_message(0x04, error("request type 0x%02X is not supported by the stand-in" % kind) + done(0xFD, 0x0002))


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 14330
    with Server(("127.0.0.1", port), Connection) as server:
        print("listening on 127.0.0.1,%d" % port, flush=True)
        server.serve_forever()
