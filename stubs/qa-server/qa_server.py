#!/usr/bin/python3
"""Stand-in for the QA server that the AI QA Hook connects to, which cannot be had on these machines.

It listens for the hook's websocket on 127.0.0.1 (port from its argument, default 8765), prints every
message the hook sends, and sends each line typed on its standard input to the hook: one JSON command
a line, given an "id" when the line has none. Python's standard library only.

    python3 stubs/qa-server/qa_server.py 8765
"""
import base64
import hashlib
import json
import socket
import struct
import sys
import threading

GUID = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11"
hook = None               # the connected hook's socket
lock = threading.Lock()


def receive_exactly(conn, count):
    data = b""
    while len(data) < count:
        chunk = conn.recv(count - len(data))
        if not chunk:
            raise ConnectionError("closed")
        data += chunk
    return data


def send_frame(conn, opcode, payload):
    header = bytes([0x80 | opcode])
    if len(payload) < 126:
        header += bytes([len(payload)])
    elif len(payload) < 65536:
        header += bytes([126]) + struct.pack(">H", len(payload))
    else:
        header += bytes([127]) + struct.pack(">Q", len(payload))
    with lock:
        conn.sendall(header + payload)


def read_message(conn):
    """The next text message, or None when the hook closes."""
    message = b""
    while True:
        first, second = receive_exactly(conn, 2)
        length = second & 0x7F
        if length == 126:
            length = struct.unpack(">H", receive_exactly(conn, 2))[0]
        elif length == 127:
            length = struct.unpack(">Q", receive_exactly(conn, 8))[0]
        mask = receive_exactly(conn, 4) if second & 0x80 else b"\0\0\0\0"
        payload = bytes(b ^ mask[i % 4] for i, b in enumerate(receive_exactly(conn, length)))
        opcode = first & 0x0F
        if opcode == 8:
            send_frame(conn, 8, payload[:2])
            return None
        if opcode == 9:
            send_frame(conn, 10, payload)
        elif opcode in (0, 1):
            message += payload
            if first & 0x80:
                return message.decode()


def serve(conn):
    global hook
    request = b""
    while b"\r\n\r\n" not in request:
        request += receive_exactly(conn, 1)
    key = [line.split(":", 1)[1].strip() for line in request.decode().split("\r\n")
           if line.lower().startswith("sec-websocket-key:")][0]
    accept = base64.b64encode(hashlib.sha1((key + GUID).encode()).digest()).decode()
    conn.sendall(("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n"
                  "Sec-WebSocket-Accept: %s\r\n\r\n" % accept).encode())
    hook = conn
    print("hook connected", flush=True)
    try:
        while (message := read_message(conn)) is not None:
            print(message, flush=True)
    except ConnectionError:
        pass
    print("hook disconnected", flush=True)
    conn.close()


def listen(port):
    server = socket.socket()
    server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    server.bind(("127.0.0.1", port))
    server.listen()
    print("listening on ws://127.0.0.1:%d/" % port, flush=True)
    while True:
        conn, _ = server.accept()
        threading.Thread(target=serve, args=(conn,), daemon=True).start()


def main():
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    threading.Thread(target=listen, args=(port,), daemon=True).start()
    count = 0
    for line in sys.stdin:
        if not line.strip():
            continue
        try:
            command = json.loads(line)
        except ValueError as e:
            print("not JSON:", e, flush=True)
            continue
        if "id" not in command:
            count += 1
            command["id"] = str(count)
        if hook is None:
            print("no hook connected", flush=True)
            continue
        send_frame(hook, 1, json.dumps(command).encode())


if __name__ == "__main__":
    main()
