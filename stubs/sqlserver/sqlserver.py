#!/usr/bin/env python3
"""Stand-in for Microsoft SQL Server (Python 3 standard library only).

A TDS 7.4 server on 127.0.0.1 that answers exactly what SqlServerBackupService sends, as a SQL batch
or as an sp_executesql RPC: the database list, BACKUP DATABASE ... TO DISK = @path and the instance's
default backup folder (xp_instance_regread). Each <name>.mdf in the data folder is a database;
master, model, msdb and tempdb are the system databases (database_id 1 to 4). Encryption is not
supported, so connection strings need Encrypt=False.

  python3 sqlserver.py --port 14330 --data DIR --backup-dir DIR --user sa --password PW [--express]
"""
import argparse, os, re, shutil, socketserver, struct

SYSTEM = ["master", "model", "msdb", "tempdb"]
COLLATION = bytes.fromhex("0904d00034")  # SQL_Latin1_General_CP1_CI_AS
VERSION = bytes([16, 0, 0x10, 0x00])      # 16.0.4096
SERVER = "SQLSTANDIN"


def bvar(s):  # B_VARCHAR: length in characters (1 byte) + UCS-2
    return bytes([len(s)]) + s.encode("utf-16le")


def usvar(s):  # US_VARCHAR: length in characters (2 bytes) + UCS-2
    return struct.pack("<H", len(s)) + s.encode("utf-16le")


def token(kind, body):
    return bytes([kind]) + struct.pack("<H", len(body)) + body


def done(status=0, count=0):
    return struct.pack("<BHHQ", 0xFD, status, 0, count)


def error(number, message, cls=16, state=1):
    return token(0xAA, struct.pack("<iBB", number, state, cls) + usvar(message) + bvar(SERVER) + bvar("") + struct.pack("<i", 1))


def failed(*errors):  # error tokens followed by DONE with DONE_ERROR
    return b"".join(error(*e) for e in errors) + done(0x02)


def table(columns, rows):  # nvarchar(4000) columns, DONE with the row count
    out = b"\x81" + struct.pack("<H", len(columns))
    for name in columns:
        out += struct.pack("<IHBH", 0, 0x0001, 0xE7, 8000) + COLLATION + bvar(name)
    for row in rows:
        out += b"\xD1" + b"".join(struct.pack("<H", len(v) * 2) + v.encode("utf-16le") for v in row)
    return out + done(0x10, len(rows))


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = allow_reuse_address = True

    def databases(self):
        names = [f[:-4] for f in os.listdir(self.opts.data) if f.endswith(".mdf")]
        ids = {n: (SYSTEM.index(n) + 1 if n in SYSTEM else 5) for n in names}
        return sorted(names, key=str.lower), ids

    def execute(self, sql, params):
        sql = " ".join(sql.split())
        m = re.fullmatch(r"SELECT name FROM sys\.databases WHERE state = 0( AND database_id > 4)? ORDER BY name", sql, re.I)
        if m:
            names, ids = self.databases()
            return table(["name"], [[n] for n in names if not m[1] or ids[n] > 4])
        m = re.fullmatch(r"BACKUP DATABASE \[((?:[^\]]|\]\])+)\] TO DISK = @path WITH INIT(, COMPRESSION)?, STATS = 10", sql, re.I)
        if m and "@path" in params:
            return self.backup(m[1].replace("]]", "]"), params["@path"], bool(m[2]))
        if re.fullmatch(r"EXEC master\.dbo\.xp_instance_regread N'HKEY_LOCAL_MACHINE', N'Software\\Microsoft\\MSSQLServer\\MSSQLServer', N'BackupDirectory'", sql, re.I):
            return table(["Value", "Data"], [["BackupDirectory", self.opts.backup_dir]])
        return failed((50000, "This stand-in does not answer: " + sql))

    def backup(self, name, path, compression):
        terminating = (3013, "BACKUP DATABASE is terminating abnormally.")
        if compression and self.opts.express:
            return failed((1844, "BACKUP DATABASE WITH COMPRESSION is not supported on Express Edition (64-bit)."), terminating)
        if name not in self.databases()[0]:
            return failed((911, f"Database '{name}' does not exist. Make sure that the name is entered correctly."), terminating)
        if not os.path.isdir(os.path.dirname(os.path.abspath(path))):
            return failed((3201, f"Cannot open backup device '{path}'. Operating system error 3(The system cannot find the path specified.)."), terminating)
        shutil.copyfile(os.path.join(self.opts.data, name + ".mdf"), path)
        return done()


class Session(socketserver.BaseRequestHandler):
    def read(self, n):
        data = b""
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                raise EOFError
            data += chunk
        return data

    def message(self):  # one TDS message: packets until the end-of-message status bit
        payload, kind, last = b"", 0, False
        while not last:
            kind, status, length = struct.unpack(">BBH", self.read(4))
            self.read(4)
            payload += self.read(length - 8)
            last = status & 0x01
        return kind, payload

    def send(self, data, size=4096):
        chunks = [data[i:i + size - 8] for i in range(0, len(data), size - 8)] or [b""]
        for i, chunk in enumerate(chunks):
            eom = 1 if i == len(chunks) - 1 else 0
            self.request.sendall(struct.pack(">BBHHBB", 0x04, eom, len(chunk) + 8, 0, (i + 1) % 256, 0) + chunk)

    def handle(self):
        try:
            while True:
                kind, data = self.message()
                if kind == 0x12:
                    self.send(self.prelogin())
                elif kind == 0x10:
                    reply, ok = self.login(data)
                    self.send(reply)
                    if not ok:
                        return
                elif kind == 0x01:
                    self.send(self.server.execute(data[struct.unpack_from("<I", data)[0]:].decode("utf-16le"), {}))
                elif kind == 0x03:
                    self.send(self.rpc(data))
                elif kind == 0x06:
                    self.send(done(0x20))
                else:
                    return
        except (EOFError, ConnectionError):
            pass

    @staticmethod
    def prelogin():  # VERSION, ENCRYPTION = not supported, INSTOPT = ok
        options = [(0x00, VERSION + b"\0\0"), (0x01, b"\x02"), (0x02, b"\x00")]
        head, body, offset = b"", b"", len(options) * 5 + 1
        for kind, value in options:
            head += struct.pack(">BHH", kind, offset + len(body), len(value))
            body += value
        return head + b"\xFF" + body

    def login(self, data):
        def field(at):
            offset, length = struct.unpack_from("<HH", data, at)
            return data[offset:offset + length * 2]
        user = field(40).decode("utf-16le")
        # the password is obfuscated: each byte's nibbles swapped, then XOR 0xA5
        password = bytes(((b ^ 0xA5) >> 4) | (((b ^ 0xA5) & 0x0F) << 4) for b in field(44)).decode("utf-16le")
        opts = self.server.opts
        if user != opts.user or password != opts.password:
            return failed((18456, f"Login failed for user '{user}'.", 14)), False
        database = field(68).decode("utf-16le") or "master"
        ack = token(0xAD, b"\x01" + bytes.fromhex("74000004") + bvar("Microsoft SQL Server") + VERSION)
        env = token(0xE3, b"\x01" + bvar(database) + bvar("master")) + token(0xE3, b"\x07\x05" + COLLATION + b"\x00")
        return ack + env + done(), True

    def rpc(self, data):
        p = struct.unpack_from("<I", data)[0]  # skip ALL_HEADERS
        n = struct.unpack_from("<H", data, p)[0]
        if n == 0xFFFF:
            proc, p = struct.unpack_from("<H", data, p + 2)[0], p + 4
        else:
            proc, p = data[p + 2:p + 2 + n * 2].decode("utf-16le"), p + 2 + n * 2
        p += 2  # option flags
        values = []
        while p < len(data):
            name = data[p + 1:p + 1 + data[p] * 2].decode("utf-16le")
            p += 2 + data[p] * 2  # name, status flags
            kind, size = struct.unpack_from("<BH", data, p)
            if kind != 0xE7:
                return failed((50000, f"This stand-in takes nvarchar parameters only ({name})."))
            p += 8  # type, max length, collation
            if size == 0xFFFF:  # PLP: total length, then chunks until a zero-length one
                p, value = p + 8, b""
                while (chunk := struct.unpack_from("<I", data, p)[0]):
                    value, p = value + data[p + 4:p + 4 + chunk], p + 4 + chunk
                p += 4
            else:
                length = struct.unpack_from("<H", data, p)[0]
                value, p = data[p + 2:p + 2 + length], p + 2 + length
            values.append((name, value.decode("utf-16le")))
        if proc not in (10, "sp_executesql") or not values:
            return failed((50000, f"This stand-in runs sp_executesql only ({proc})."))
        return self.server.execute(values[0][1], dict(values[2:]))


if __name__ == "__main__":
    ap = argparse.ArgumentParser(description="SQL Server stand-in (TDS 7.4) on 127.0.0.1")
    ap.add_argument("--port", type=int, required=True)
    ap.add_argument("--data", required=True, help="folder of <name>.mdf databases")
    ap.add_argument("--backup-dir", required=True, help="the instance's default backup folder")
    ap.add_argument("--user", default="sa")
    ap.add_argument("--password", required=True)
    ap.add_argument("--express", action="store_true", help="Express edition: no backup COMPRESSION")
    opts = ap.parse_args()
    server = Server(("127.0.0.1", opts.port), Session)
    server.opts = opts
    print(f"SQL Server stand-in listening on 127.0.0.1:{opts.port}", flush=True)
    server.serve_forever()
