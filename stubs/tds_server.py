#!/usr/bin/env python3
"""Stand-in for Microsoft SQL Server, which can't be had here.

A small TDS server (standard library only) that serves what AR_TaskHandler's System.Data.SqlClient sends:
login, SQL batches, RPC (stored procedures and sp_executesql) and SqlBulkCopy, keeping the data in SQLite.
The T-SQL that the program writes is turned into SQLite line by line in translate().

Usage: python3 stubs/tds_server.py [--host 127.0.0.1] [--port 1433] [--password PW] DB_FILE [SCRIPT.sql ...]
The scripts run at start, in batches split on GO lines; CREATE PROCEDURE batches are kept and run by name.
"""
import argparse
import datetime
import decimal
import re
import socketserver
import sqlite3
import struct
import sys
import threading

COLLATION = bytes.fromhex('0904D00034')
DT_RE = re.compile(r'\d{4}-\d{2}-\d{2}[ T]\d{2}:\d{2}:\d{2}(\.\d+)?')
EPOCH = datetime.datetime(1900, 1, 1)
PROCS = {}
PROCS_LOCK = threading.Lock()
ARGS = None


def translate(sql):
    sql = re.sub(r'\bTRUNCATE\s+TABLE\b', 'DELETE FROM', sql, flags=re.I)
    sql = re.sub(r'\[?\bdbo\]?\.', '', sql, flags=re.I)
    sql = re.sub(r'\bisnull\s*\(', 'ifnull(', sql, flags=re.I)
    sql = re.sub(r'\bint\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)', 'INTEGER', sql, flags=re.I)
    sql = re.sub(r'\bSCOPE_IDENTITY\s*\(\s*\)', 'last_insert_rowid()', sql, flags=re.I)
    sql = re.sub(r'\b(decimal|numeric|money)\b', r'real \1', sql, flags=re.I)  # REAL affinity: whole values go out as DECIMAL too
    return sql


def clean_name(name):
    return translate(name).strip().replace('[', '').replace(']', '')


def split_statements(sql):
    out, cur = [], ''
    for part in sql.split(';'):
        cur += part + ';'
        if sqlite3.complete_statement(cur):
            if cur.strip(' \t\r\n;'):
                out.append(cur)
            cur = ''
    if cur.strip(' \t\r\n;'):
        out.append(cur)
    return out


# ---- T-SQL procedures ----

PROC_RE = re.compile(r'\s*(?:CREATE|ALTER)(?:\s+OR\s+ALTER)?\s+PROC(?:EDURE)?\s+([\w.\[\]]+)(.*?)\bAS\b(.*)', re.I | re.S)
PARAM_RE = re.compile(r"@(\w+)\s+\w+(?:\s*\([\w\s,]*\))?(?:\s*=\s*('(?:[^']|'')*'|[^,\s)]+))?", re.I)


def register_procedure(conn, m):
    body = m.group(3).strip()
    block = re.fullmatch(r'BEGIN\b(.*)\bEND\s*;?', body, re.I | re.S)
    params = [(p, conn.execute('SELECT ' + d).fetchone()[0] if d else None) for p, d in PARAM_RE.findall(m.group(2))]
    with PROCS_LOCK:
        PROCS[clean_name(m.group(1)).lower()] = (params, block.group(1) if block else body)


def run_statements(conn, sql, params):
    """Runs each statement; returns (results, return_status): a result is (description, rows) or a row count."""
    results = []
    for stmt in split_statements(translate(sql)):
        if re.match(r'\s*SET\s+NOCOUNT\b', stmt, re.I):
            continue
        ret = re.match(r'\s*RETURN\b(.*?);?\s*$', stmt, re.I | re.S)
        if ret:
            return results, conn.execute('SELECT ' + ret.group(1), params).fetchone()[0] if ret.group(1).strip() else 0
        cur = conn.execute(stmt, params)
        results.append((cur.description, cur.fetchall()) if cur.description else max(cur.rowcount, 0))
    return results, 0


def run_procedure(conn, name, given):
    with PROCS_LOCK:
        proc = PROCS.get(clean_name(name).lower())
    if proc is None:
        raise sqlite3.OperationalError("Could not find stored procedure '%s'." % name)
    params, body = proc
    given = {k.lstrip('@').lower(): v for k, v in given}
    bound = {p: given.get(p.lower(), default) for p, default in params}
    return run_statements(conn, body, bound)


# ---- TDS types ----

def u16(buf, pos):
    return struct.unpack_from('<H', buf, pos)[0]


def read_type(buf, pos):
    t = buf[pos]
    if t in (0x26, 0x68, 0x6D, 0x6F):
        return (t, buf[pos + 1]), pos + 2
    if t in (0x6A, 0x6C):
        return (t, buf[pos + 3]), pos + 4
    if t in (0xE7, 0xA7, 0xAF, 0xEF):
        return (t, u16(buf, pos + 1)), pos + 8
    raise ValueError('TDS type 0x%02X is not served by this stand-in' % t)


def decode_datetime(days, ticks):
    return (EPOCH + datetime.timedelta(days=days, milliseconds=round(ticks * 10 / 3))).isoformat(' ', 'milliseconds')


def read_value(buf, pos, typ):
    t, arg = typ
    if t in (0xE7, 0xA7, 0xAF, 0xEF):
        enc = 'utf-16le' if t in (0xE7, 0xEF) else 'cp1252'
        if arg == 0xFFFF:  # PLP
            total = struct.unpack_from('<Q', buf, pos)[0]
            pos += 8
            if total == 0xFFFFFFFFFFFFFFFF:
                return None, pos
            data = b''
            while True:
                n = struct.unpack_from('<I', buf, pos)[0]
                pos += 4
                if n == 0:
                    return data.decode(enc), pos
                data += buf[pos:pos + n]
                pos += n
        n = u16(buf, pos)
        if n == 0xFFFF:
            return None, pos + 2
        return buf[pos + 2:pos + 2 + n].decode(enc), pos + 2 + n
    n = buf[pos]
    data = buf[pos + 1:pos + 1 + n]
    pos += 1 + n
    if n == 0:
        return None, pos
    if t == 0x26:
        return int.from_bytes(data, 'little', signed=True), pos
    if t == 0x68:
        return int(data[0] != 0), pos
    if t == 0x6D:
        return struct.unpack('<f' if n == 4 else '<d', data)[0], pos
    if t == 0x6F:
        return decode_datetime(*struct.unpack('<iI', data)), pos
    value = decimal.Decimal(int.from_bytes(data[1:], 'little')).scaleb(-arg)
    return float(value if data[0] else -value), pos


def column_kind(values):
    vals = [v for v in values if v is not None]
    if vals and all(isinstance(v, int) for v in vals):
        return ('int', 4) if all(-2 ** 31 <= v < 2 ** 31 for v in vals) else ('int', 8)
    if vals and all(isinstance(v, (int, float)) for v in vals):
        return 'decimal', (38, min(12, max(-decimal.Decimal(repr(round(v, 10))).as_tuple().exponent for v in vals)))
    if vals and all(isinstance(v, str) and DT_RE.fullmatch(v) for v in vals):
        return 'datetime', None
    return 'nvarchar', 0xFFFF if any(len(str(v)) > 4000 for v in vals) else 8000


def decl_kind(decl):
    """The TDS kind of a table column from its declared type."""
    d = decl.lower()
    size = re.search(r'\((\d+)(?:\s*,\s*(\d+))?\)', d)
    if 'bigint' in d:
        return 'int', 8
    if 'int' in d:
        return 'int', 4
    if 'decimal' in d or 'numeric' in d:
        return 'decimal', (int(size.group(1)), int(size.group(2) or 0)) if size else (18, 0)
    if 'money' in d:
        return 'decimal', (19, 4)
    if 'date' in d:
        return 'datetime', None
    if 'float' in d or 'real' in d or 'double' in d:
        return 'float', None
    if 'bit' in d:
        return 'bit', None
    return 'nvarchar', min(8000, 2 * int(size.group(1))) if size else 8000


def type_info(kind, arg):
    if kind == 'int':
        return bytes([0x26, arg])
    if kind == 'decimal':
        return bytes([0x6A, 17, arg[0], arg[1]])
    if kind == 'datetime':
        return b'\x6F\x08'
    if kind == 'float':
        return b'\x6D\x08'
    if kind == 'bit':
        return b'\x68\x01'
    return b'\xE7' + struct.pack('<H', arg) + COLLATION


def encode_value(kind, arg, v):
    if kind == 'nvarchar':
        if v is None:
            return b'\xFF' * (8 if arg == 0xFFFF else 2)
        s = str(v).encode('utf-16le')
        if arg == 0xFFFF:
            return struct.pack('<Q', len(s)) + (struct.pack('<I', len(s)) + s if s else b'') + b'\0\0\0\0'
        return struct.pack('<H', len(s)) + s
    if v is None:
        return b'\0'
    if kind == 'int':
        return bytes([arg]) + v.to_bytes(arg, 'little', signed=True)
    if kind == 'decimal':
        d = decimal.Decimal(repr(v))
        mag = int(abs(d).scaleb(arg[1]).to_integral_value())
        return bytes([17, 0 if d < 0 else 1]) + mag.to_bytes(16, 'little')
    delta = datetime.datetime.fromisoformat(v) - EPOCH
    return b'\x08' + struct.pack('<iI', delta.days, round((delta.seconds + delta.microseconds / 1e6) * 300))


def b_varchar(s):
    return bytes([len(s)]) + s.encode('utf-16le')


def us_varchar(s):
    return struct.pack('<H', len(s)) + s.encode('utf-16le')


def done(status=0x10, count=0, token=0xFD, curcmd=0xC1):
    return struct.pack('<BHHQ', token, status, curcmd, count)


def result_set(names, kinds, rows):
    out = b'\x81' + struct.pack('<H', len(names))
    for name, (kind, arg) in zip(names, kinds):
        out += struct.pack('<IH', 0, 0x0009) + type_info(kind, arg) + b_varchar(name or '')
    for row in rows:
        out += b'\xD1' + b''.join(encode_value(k, a, v) for (k, a), v in zip(kinds, row))
    return out


def encode_results(results, token=0xFD):
    """COLMETADATA, ROWs and DONE (or DONEINPROC) for each result: a result set or a row count."""
    out = b''
    for i, res in enumerate(results):
        more = 0x01 if i < len(results) - 1 else 0
        if isinstance(res, int):
            out += done(0x10 | more, res, token, 0)
        else:
            desc, rows = res
            kinds = [column_kind([r[c] for r in rows]) for c in range(len(desc))]
            out += result_set([d[0] for d in desc], kinds, rows) + done(0x10 | more, len(rows), token)
    return out or done(0, 0, token, 0)


def error(message, number=50000, severity=16):
    msg = us_varchar(message) + b_varchar('AR_TDS_STANDIN') + b_varchar('') + struct.pack('<i', 1)
    body = struct.pack('<iBB', number, 1, severity) + msg
    return b'\xAA' + struct.pack('<H', len(body)) + body


# ---- the connection ----

class Handler(socketserver.BaseRequestHandler):
    def setup(self):
        self.conn = sqlite3.connect(ARGS.db, isolation_level=None, timeout=60, check_same_thread=False)
        self.bulk_table = None

    def finish(self):
        self.conn.close()

    def recv_exact(self, n):
        data = b''
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def read_message(self):
        typ, data = None, b''
        while True:
            header = self.recv_exact(8)
            if header is None:
                return None, None
            length = struct.unpack('>H', header[2:4])[0]
            body = self.recv_exact(length - 8) if length > 8 else b''
            typ = header[0] if typ is None else typ
            data += body or b''
            if header[1] & 0x01:
                return typ, data

    def send(self, payload, typ=0x04):
        chunks = [payload[i:i + 4088] for i in range(0, len(payload), 4088)] or [b'']
        for i, chunk in enumerate(chunks):
            last = 1 if i == len(chunks) - 1 else 0
            self.request.sendall(struct.pack('>BBHHBB', typ, last, len(chunk) + 8, 0x35, (i + 1) & 0xFF, 0) + chunk)

    def handle(self):
        while True:
            typ, data = self.read_message()
            if typ is None:
                return
            try:
                if typ == 0x12:
                    self.send(self.prelogin())
                elif typ == 0x10:
                    reply = self.login(data)
                    self.send(reply)
                    if reply[0] == 0xAA:
                        return
                elif typ == 0x01:
                    self.send(self.batch(data[struct.unpack_from('<I', data, 0)[0]:].decode('utf-16le')))
                elif typ == 0x03:
                    self.send(self.rpc(data))
                elif typ == 0x07:
                    self.send(self.bulk_load(data))
                elif typ == 0x06:
                    self.send(done(0x20, 0, curcmd=0))
                else:
                    self.send(error('TDS message type 0x%02X is not served by this stand-in' % typ) + done(0x02))
            except (sqlite3.Error, ValueError, KeyError) as e:
                self.send(error(str(e)) + done(0x02, 0, 0xFE if typ == 0x03 else 0xFD, 0))

    def prelogin(self):
        options = [(0x00, bytes([15, 0, 0x07, 0xD0, 0, 0])), (0x01, b'\x02'), (0x02, b'\x00'), (0x04, b'\x00')]
        offset = len(options) * 5 + 1
        head, body = b'', b''
        for token, value in options:
            head += struct.pack('>BHH', token, offset + len(body), len(value))
            body += value
        return head + b'\xFF' + body

    def login(self, data):
        def field(at):
            ib, cch = struct.unpack_from('<HH', data, at)
            return data[ib:ib + 2 * cch]
        user = field(40).decode('utf-16le')
        password = bytes((((b ^ 0xA5) & 0x0F) << 4) | ((b ^ 0xA5) >> 4) for b in field(44)).decode('utf-16le')
        if ARGS.password is not None and password != ARGS.password:
            return error("Login failed for user '%s'." % user, 18456, 14) + done(0x02, 0, curcmd=0)
        name = b_varchar('Microsoft SQL Server')
        ack = b'\x01' + bytes([0x74, 0, 0, 0x04]) + name + bytes([15, 0, 0x07, 0xD0])
        env = b'\x07\x05' + COLLATION + b'\x00'
        return (b'\xAD' + struct.pack('<H', len(ack)) + ack + b'\xE3' + struct.pack('<H', len(env)) + env
                + done(0, 0, curcmd=0))

    def batch(self, sql):
        fmtonly = re.search(r'SET FMTONLY ON select \* from (.*?) SET FMTONLY OFF', sql, re.I | re.S)
        if fmtonly:
            return self.bulk_metadata(clean_name(fmtonly.group(1)))
        bulk = re.match(r'\s*insert\s+bulk\s+(\S+)', sql, re.I)
        if bulk:
            self.bulk_table = clean_name(bulk.group(1))
            return done(0, 0, curcmd=0)
        proc = PROC_RE.match(sql)
        if proc:
            register_procedure(self.conn, proc)
            return done(0, 0, curcmd=0)
        return encode_results(run_statements(self.conn, sql, {})[0])

    def bulk_metadata(self, table):
        columns = self.conn.execute('PRAGMA table_info("%s")' % table).fetchall()
        if not columns:
            raise sqlite3.OperationalError("Invalid object name '%s'." % table)
        trancount = result_set([''], [('int', 4)], [(0,)]) + done(0x11, 1)
        meta = result_set([c[1] for c in columns], [decl_kind(c[2]) for c in columns], []) + done(0x01, 0)
        rows = [(c[1], c[0] + 1, c[1], 'SQL_Latin1_General_CP1_CI_AS' if decl_kind(c[2])[0] == 'nvarchar' else None)
                for c in columns]
        kinds = [('nvarchar', 8000), ('int', 4), ('nvarchar', 8000), ('nvarchar', 8000)]
        collations = result_set(['name', 'colid', 'tds_collation', 'collation'], kinds, rows) + done(0x10, len(rows))
        return trancount + meta + collations

    def bulk_load(self, data):
        assert data[0] == 0x81
        count, pos = u16(data, 1), 3
        names, types = [], []
        for _ in range(count):
            typ, pos = read_type(data, pos + 6)
            n = data[pos]
            names.append(data[pos + 1:pos + 1 + 2 * n].decode('utf-16le'))
            types.append(typ)
            pos += 1 + 2 * n
        rows = []
        while data[pos] == 0xD1:
            pos += 1
            row = []
            for typ in types:
                value, pos = read_value(data, pos, typ)
                row.append(value)
            rows.append(row)
        sql = 'INSERT INTO "%s" (%s) VALUES (%s)' % (self.bulk_table, ', '.join('"%s"' % n for n in names),
                                                     ', '.join('?' * len(names)))
        self.conn.execute('BEGIN')
        try:
            self.conn.executemany(sql, rows)
            self.conn.execute('COMMIT')
        except sqlite3.Error:
            self.conn.execute('ROLLBACK')
            raise
        return done(0x10, len(rows), curcmd=0)

    def rpc(self, data):
        pos = struct.unpack_from('<I', data, 0)[0]
        n = u16(data, pos)
        if n == 0xFFFF:
            name = {10: 'sp_executesql'}.get(u16(data, pos + 2), 'proc id %d' % u16(data, pos + 2))
            pos += 4
        else:
            name = data[pos + 2:pos + 2 + 2 * n].decode('utf-16le')
            pos += 2 + 2 * n
        pos += 2
        params = []
        while pos < len(data):
            n = data[pos]
            pname = data[pos + 1:pos + 1 + 2 * n].decode('utf-16le')
            typ, pos = read_type(data, pos + 2 + 2 * n)
            value, pos = read_value(data, pos, typ)
            params.append((pname, value))
        if name.lower() == 'sp_executesql':
            results, status = run_statements(self.conn, params[0][1], {k.lstrip('@'): v for k, v in params[2:]})
        else:
            results, status = run_procedure(self.conn, name, params)
        return (encode_results(results, 0xFF) + b'\x79' + struct.pack('<i', status or 0)
                + done(0, 0, 0xFE, 0xE0))


def run_script(path):
    conn = sqlite3.connect(ARGS.db, isolation_level=None)
    text = open(path, encoding='utf-8-sig').read()
    for sql in re.split(r'^\s*GO\s*$', text, flags=re.M | re.I):
        try:
            proc = PROC_RE.match(sql)
            if proc:
                register_procedure(conn, proc)
            elif sql.strip():
                run_statements(conn, sql, {})
        except sqlite3.Error as e:
            print('%s: %s' % (path, e), file=sys.stderr)
    conn.close()


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    global ARGS
    parser = argparse.ArgumentParser(description='SQL Server stand-in over SQLite')
    parser.add_argument('--host', default='127.0.0.1')
    parser.add_argument('--port', type=int, default=1433)
    parser.add_argument('--password', help='refuse logins with another password')
    parser.add_argument('db')
    parser.add_argument('scripts', nargs='*')
    ARGS = parser.parse_args()
    sqlite3.connect(ARGS.db).execute('PRAGMA journal_mode=WAL').close()
    for script in ARGS.scripts:
        run_script(script)
    with Server((ARGS.host, ARGS.port), Handler) as server:
        print('SQL Server stand-in listening on %s:%d, data in %s' % (ARGS.host, ARGS.port, ARGS.db), flush=True)
        server.serve_forever()


if __name__ == '__main__':
    main()
