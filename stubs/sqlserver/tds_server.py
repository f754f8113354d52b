#!/usr/bin/env python3
# Stand-in for SQL Server, for this project's tests and start: no SQL Server can be had on these
# machines. A TDS 7.4 listener on 127.0.0.1 that speaks what System.Data.SqlClient sends
# (PRELOGIN without encryption, LOGIN7 with a SQL login, SQL batches, RPC sp_executesql with typed
# parameters, transaction manager requests, attention) and hands each statement to SQLite through
# tsql.py, which rewrites the T-SQL forms the project uses. Results go back as real result sets.
#
#   python3 stubs/sqlserver/tds_server.py --port PORT [--data DIR] [--login USER:PASSWORD]... [--verbose]
#
# Each database name maps to DIR/<name>.sqlite (a temporary folder, removed at exit, without
# --data). Without --login any user and password are accepted. On a new (empty) data folder each
# <name>.sql beside this file (the client agent's database, F4SDClientAgent.sql) is loaded into
# database <name> first.
import argparse
import signal
import datetime
import decimal
import os
import shutil
import socket
import socketserver
import struct
import sys
import tempfile
import traceback
import uuid

sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import tsql  # noqa: E402

COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # SQL_Latin1_General_CP1_CI_AS
TDS74 = 0x74000004
PT_BATCH, PT_RPC, PT_REPLY, PT_ATTN, PT_TM, PT_LOGIN7, PT_PRELOGIN = 1, 3, 4, 6, 14, 16, 18
DONE_MORE, DONE_ERROR, DONE_COUNT, DONE_ATTN = 0x01, 0x02, 0x10, 0x20
CURCMD = {'SELECT': 0xC1, 'INSERT': 0xC3, 'DELETE': 0xC4, 'UPDATE': 0xC5, 'MERGE': 0x117}
SP_EXECUTESQL = 10


class ProtocolError(Exception):
    pass


def bvarchar(s):
    b = (s or '').encode('utf-16-le')
    return bytes([len(b) // 2]) + b


def usvarchar(s):
    b = (s or '').encode('utf-16-le')
    return struct.pack('<H', len(b) // 2) + b


# ---------------------------------------------------------------- reading parameters (TYPE_INFO)
class Reader:
    def __init__(self, data, pos=0):
        self.d, self.p = data, pos

    def take(self, n):
        if self.p + n > len(self.d):
            raise ProtocolError('truncated message')
        b = self.d[self.p:self.p + n]
        self.p += n
        return b

    def u8(self): return self.take(1)[0]
    def u16(self): return struct.unpack('<H', self.take(2))[0]
    def u32(self): return struct.unpack('<I', self.take(4))[0]
    def u64(self): return struct.unpack('<Q', self.take(8))[0]
    def bvarchar(self): return self.take(self.u8() * 2).decode('utf-16-le')
    def eof(self): return self.p >= len(self.d)

    def plp(self):
        total = self.u64()
        if total == 0xFFFFFFFFFFFFFFFF:
            return None
        out = bytearray()
        while True:
            n = self.u32()
            if n == 0:
                return bytes(out)
            out += self.take(n)


FIXED = {0x30: 1, 0x32: 1, 0x34: 2, 0x38: 4, 0x3A: 4, 0x3B: 4, 0x3C: 8, 0x3D: 8, 0x3E: 8, 0x7A: 4, 0x7F: 8, 0x1F: 0}


def days_to_date(days, base=datetime.date(1900, 1, 1)):
    return base + datetime.timedelta(days=days)


def read_typed_value(r):
    """Reads TYPE_INFO and value of one RPC parameter; returns (tsql type name, python value)."""
    t = r.u8()
    if t in FIXED:
        n = FIXED[t]
        return decode_fixed(t, r.take(n), n)
    if t in (0x24, 0x26, 0x68, 0x6D, 0x6E, 0x6F):  # GUID, INTN, BITN, FLTN, MONEYN, DATETIMN
        r.u8()
        n = r.u8()
        if n == 0:
            return {0x24: 'uniqueidentifier', 0x26: 'int', 0x68: 'bit', 0x6D: 'float', 0x6E: 'money', 0x6F: 'datetime'}[t], None
        return decode_fixed(t, r.take(n), n)
    if t in (0x6A, 0x6C):  # DECIMALN, NUMERICN
        r.u8(); r.u8(); scale = r.u8()
        n = r.u8()
        if n == 0:
            return 'decimal', None
        b = r.take(n)
        v = decimal.Decimal(int.from_bytes(b[1:], 'little')).scaleb(-scale)
        return 'decimal', v if b[0] == 1 else -v
    if t == 0x28:  # DATEN
        n = r.u8()
        return 'date', None if n == 0 else tsql.DT.from_parts(days_to_date(int.from_bytes(r.take(3), 'little'), datetime.date(1, 1, 1)), 0)
    if t in (0x29, 0x2A, 0x2B):  # TIMEN, DATETIME2N, DATETIMEOFFSETN
        scale = r.u8()
        n = r.u8()
        if n == 0:
            return 'datetime2', None
        b = r.take(n)
        tl = {0x29: n, 0x2A: n - 3, 0x2B: n - 5}[t]
        ticks = int.from_bytes(b[:tl], 'little') * 10 ** (7 - scale)
        if t == 0x29:
            return 'time', tsql.DT.from_parts(datetime.date(1900, 1, 1), ticks)
        d = days_to_date(int.from_bytes(b[tl:tl + 3], 'little'), datetime.date(1, 1, 1))
        return 'datetime2', tsql.DT.from_parts(d, ticks)
    if t in (0xA5, 0xA7, 0xAD, 0xAF, 0xE7, 0xEF):  # (var)binary, (var)char, n(var)char
        maxlen = r.u16()
        if t in (0xA7, 0xAF, 0xE7, 0xEF):
            r.take(5)
        if maxlen == 0xFFFF:
            b = r.plp()
        else:
            n = r.u16()
            b = None if n == 0xFFFF else r.take(n)
        return decode_var(t, b)
    if t in (0x22, 0x23, 0x63):  # IMAGE, TEXT, NTEXT
        r.u32()
        if t != 0x22:
            r.take(5)
        n = r.u32()
        b = None if n == 0xFFFFFFFF else r.take(n)
        return decode_var({0x22: 0xA5, 0x23: 0xA7, 0x63: 0xE7}[t], b)
    if t == 0xF1:  # XML
        if r.u8():
            r.bvarchar(); r.bvarchar(); r.take(r.u16() * 2)
        b = r.plp()
        return 'xml', None if b is None else b.decode('utf-16-le')
    raise ProtocolError('parameter type 0x%02X is not supported' % t)


def decode_var(t, b):
    if t in (0xA5, 0xAD):
        return 'varbinary', b
    if t in (0xE7, 0xEF):
        return 'nvarchar', None if b is None else b.decode('utf-16-le')
    return 'varchar', None if b is None else b.decode('cp1252', 'replace')


def decode_fixed(t, b, n):
    if t in (0x30, 0x34, 0x38, 0x7F) or (t == 0x26):
        return {1: 'tinyint', 2: 'smallint', 4: 'int', 8: 'bigint'}[n], int.from_bytes(b, 'little', signed=(n != 1))
    if t in (0x32, 0x68):
        return 'bit', b[0] != 0
    if t in (0x3B, 0x3E, 0x6D):
        return ('real', struct.unpack('<f', b)[0]) if n == 4 else ('float', struct.unpack('<d', b)[0])
    if t in (0x3C, 0x7A, 0x6E):
        v = int.from_bytes(b, 'little', signed=True) if n == 4 else struct.unpack('<q', b[4:] + b[:4])[0]
        return 'money', decimal.Decimal(v).scaleb(-4)
    if t in (0x3A, 0x3D, 0x6F):
        if n == 4:
            days, mins = struct.unpack('<HH', b)
            return 'datetime', tsql.DT.from_parts(days_to_date(days), mins * 600000000)
        days, t300 = struct.unpack('<iI', b)
        return 'datetime', tsql.DT.from_parts(days_to_date(days), (t300 * 100000 + 1) // 3)
    if t == 0x24:
        return 'uniqueidentifier', str(uuid.UUID(bytes_le=bytes(b))).upper()
    if t == 0x1F:
        return 'nvarchar', None
    raise ProtocolError('type 0x%02X' % t)


# ---------------------------------------------------------------- writing result sets
def _sqltype(ty):
    """Maps a tsql result column type to (TYPE_INFO bytes, value writer)."""
    if ty == 'int':
        return b'\x26\x04', lambda v: b'\x04' + struct.pack('<i', int(v))
    if ty == 'bigint':
        return b'\x26\x08', lambda v: b'\x08' + struct.pack('<q', int(v))
    if ty == 'smallint':
        return b'\x26\x02', lambda v: b'\x02' + struct.pack('<h', int(v))
    if ty == 'tinyint':
        return b'\x26\x01', lambda v: b'\x01' + struct.pack('<B', int(v))
    if ty == 'bit':
        return b'\x68\x01', lambda v: b'\x01' + bytes([1 if v else 0])
    if ty == 'float':
        return b'\x6D\x08', lambda v: b'\x08' + struct.pack('<d', float(v))
    if ty == 'real':
        return b'\x6D\x04', lambda v: b'\x04' + struct.pack('<f', float(v))
    if ty == 'uniqueidentifier':
        return b'\x24\x10', lambda v: b'\x10' + uuid.UUID(str(v)).bytes_le
    if ty == 'datetime':
        def wdt(v):
            v = tsql.DT.coerce(v)
            days = (v.date - datetime.date(1900, 1, 1)).days
            t300 = (v.ticks * 3 + 50000) // 100000
            if t300 >= 25920000:
                days, t300 = days + 1, 0
            return b'\x08' + struct.pack('<iI', days, t300)
        return b'\x6F\x08', wdt
    if ty == 'date':
        return b'\x28', lambda v: b'\x03' + (tsql.DT.coerce(v).date - datetime.date(1, 1, 1)).days.to_bytes(3, 'little')
    if ty == 'datetime2':
        def wdt2(v):
            v = tsql.DT.coerce(v)
            return b'\x08' + v.ticks.to_bytes(5, 'little') + (v.date - datetime.date(1, 1, 1)).days.to_bytes(3, 'little')
        return b'\x2A\x07', wdt2
    if ty.startswith('decimal'):
        scale = int(ty.split(':')[1])

        def wdec(v):
            m = int(decimal.Decimal(str(v)).scaleb(scale).to_integral_value())
            return b'\x11' + (b'\x01' if m >= 0 else b'\x00') + abs(m).to_bytes(16, 'little')
        return b'\x6A\x11' + bytes([38, scale]), wdec
    if ty in ('varbinary', 'varbinary(max)'):
        if ty == 'varbinary':
            return b'\xA5\x40\x1F', lambda v: struct.pack('<H', len(v)) + bytes(v)
        return b'\xA5\xFF\xFF', lambda v: plp(bytes(v))
    if ty == 'nvarchar(max)':
        return b'\xE7\xFF\xFF' + COLLATION, lambda v: plp(str(v).encode('utf-16-le'))
    return b'\xE7\x40\x1F' + COLLATION, lambda v: usb(str(v).encode('utf-16-le'))


def usb(b):
    return struct.pack('<H', len(b)) + b


def plp(b):
    return struct.pack('<Q', len(b)) + (struct.pack('<I', len(b)) + b if b else b'') + b'\x00\x00\x00\x00'


NULLS = {b'\x26': b'\x00', b'\x68': b'\x00', b'\x6D': b'\x00', b'\x24': b'\x00', b'\x6F': b'\x00', b'\x28': b'\x00',
         b'\x2A': b'\x00', b'\x6A': b'\x00'}


def result_set_tokens(names, types, rows):
    out = bytearray(b'\x81' + struct.pack('<H', len(names)))
    writers = []
    for name, ty in zip(names, types):
        ti, w = _sqltype(ty)
        if ti[:3] in (b'\xE7\xFF\xFF', b'\xA5\xFF\xFF'):
            null = b'\xFF' * 8
        elif ti[:1] in (b'\xE7', b'\xA5'):
            null = b'\xFF\xFF'
        else:
            null = NULLS[ti[:1]]
        writers.append((w, null))
        out += struct.pack('<IH', 0, 0x0001 | 0x0008) + ti + bvarchar(name)
    for row in rows:
        out += b'\xD1'
        for v, (w, null) in zip(row, writers):
            out += null if v is None else w(v)
    return out


def done(token, status, curcmd=0, count=0):
    return bytes([token]) + struct.pack('<HHQ', status, curcmd, count)


def envchange(kind, new, old):
    body = bytes([kind]) + new + old
    return b'\xE3' + struct.pack('<H', len(body)) + body


def error_token(number, message, severity=16, state=1, line=1):
    body = struct.pack('<iBB', number, state, severity) + usvarchar(message) + bvarchar('TDSSTANDIN') + bvarchar('') + struct.pack('<i', line)
    return b'\xAA' + struct.pack('<H', len(body)) + body


# ---------------------------------------------------------------- one client connection
class Session(socketserver.BaseRequestHandler):
    def setup(self):
        self.packet_size = 4096
        self.engine = None
        self.login_db = None
        self.request.settimeout(None)

    def read_message(self):
        first_status, ptype, data = None, None, bytearray()
        while True:
            hdr = self._recv(8)
            if hdr is None:
                return None, None, None
            t, status, length = hdr[0], hdr[1], struct.unpack('>H', hdr[2:4])[0]
            body = self._recv(length - 8) if length > 8 else b''
            if body is None:
                return None, None, None
            if ptype is None:
                ptype, first_status = t, status
            data += body
            if status & 0x01:
                return ptype, first_status, bytes(data)

    def _recv(self, n):
        buf = bytearray()
        while len(buf) < n:
            chunk = self.request.recv(n - len(buf))
            if not chunk:
                return None
            buf += chunk
        return bytes(buf)

    def send(self, ptype, data):
        size = self.packet_size - 8
        parts = [data[i:i + size] for i in range(0, len(data), size)] or [b'']
        out = bytearray()
        for i, part in enumerate(parts):
            out += struct.pack('>BBHHBB', ptype, 1 if i == len(parts) - 1 else 0, len(part) + 8, 52, (i + 1) % 256, 0) + part
        self.request.sendall(out)

    def handle(self):
        try:
            while True:
                ptype, status, data = self.read_message()
                if ptype is None:
                    break
                if ptype == PT_PRELOGIN:
                    self.send(PT_REPLY, self.prelogin_reply())
                elif ptype == PT_LOGIN7:
                    if not self.login(data):
                        break
                elif ptype == PT_ATTN:
                    self.send(PT_REPLY, done(0xFD, DONE_ATTN))
                elif self.engine is None:
                    break
                else:
                    self.send(PT_REPLY, self.request_reply(ptype, status, data))
        except (ConnectionError, OSError):
            pass
        finally:
            if self.engine is not None:
                self.engine.close()

    def prelogin_reply(self):
        opts = [(0, bytes([16, 0, 0x0F, 0xA0, 0, 0])), (1, b'\x02'), (2, b'\x00'), (4, b'\x00')]
        head_len = 5 * len(opts) + 1
        head, body = bytearray(), bytearray()
        for tok, val in opts:
            head += struct.pack('>BHH', tok, head_len + len(body), len(val))
            body += val
        return bytes(head) + b'\xFF' + bytes(body)

    def login(self, data):
        def field(off):
            o, n = struct.unpack('<HH', data[off:off + 4])
            return data[o:o + 2 * n]
        self.packet_size = max(512, min(32767, struct.unpack('<I', data[8:12])[0] or 4096))
        user = field(40).decode('utf-16-le')
        pw = bytes(((b ^ 0xA5) << 4 & 0xF0) | ((b ^ 0xA5) >> 4) for b in field(44)).decode('utf-16-le')
        database = field(68).decode('utf-16-le') or 'master'
        logins = self.server.logins
        if logins and logins.get(user) != pw:
            self.packet_size = 4096
            self.send(PT_REPLY, error_token(18456, "Login failed for user '%s'." % user, 14) + done(0xFD, DONE_ERROR))
            return False
        try:
            self.engine = tsql.Engine(self.server.data_dir, database)
        except tsql.SqlError as e:
            self.packet_size = 4096
            self.send(PT_REPLY, error_token(e.number, e.message, 11) + done(0xFD, DONE_ERROR))
            return False
        self.login_db = database
        out = bytearray()
        out += envchange(1, bvarchar(database), bvarchar('master'))
        out += envchange(2, bvarchar('us_english'), bvarchar(''))
        out += envchange(7, bytes([5]) + COLLATION, b'\x00')
        body = b'\x01' + struct.pack('>I', TDS74) + bvarchar('Microsoft SQL Server') + bytes([16, 0, 0x0F, 0xA0])
        out += b'\xAD' + struct.pack('<H', len(body)) + body
        out += envchange(4, bvarchar(str(self.packet_size)), bvarchar('4096'))
        out += done(0xFD, 0)
        size, self.packet_size = self.packet_size, 4096
        self.send(PT_REPLY, bytes(out))
        self.packet_size = size
        return True

    # ------------------------------------------------------------ requests
    def request_reply(self, ptype, status, data):
        out = bytearray()
        r = Reader(data)
        if len(data) >= 4:
            total = struct.unpack('<I', data[:4])[0]
            if 4 <= total <= len(data) and ptype in (PT_BATCH, PT_RPC, PT_TM):
                r.p = total
        if status & 0x18:  # sp_reset_connection flag
            out += self.tx_env(self.engine.reset())
            if self.engine.db_name != self.login_db:
                out += self.use_db(self.login_db)
        try:
            if ptype == PT_BATCH:
                out += self.run(r.d[r.p:].decode('utf-16-le'), {}, 0xFD)[0]
                return bytes(out)
            if ptype == PT_TM:
                return bytes(out + self.transaction_request(r))
            if ptype == PT_RPC:
                return bytes(out + self.rpc(r))
            return bytes(out + error_token(50000, 'request type %d is not supported' % ptype) + done(0xFD, DONE_ERROR))
        except ProtocolError as e:
            return bytes(out + error_token(50000, str(e)) + done(0xFD, DONE_ERROR))

    def tx_env(self, change):
        if change == 'begin':
            return envchange(8, b'\x08' + struct.pack('<Q', self.engine.tx_id), b'\x00')
        if change in ('commit', 'rollback'):
            return envchange(9 if change == 'commit' else 10, b'\x00', b'\x08' + struct.pack('<Q', self.engine.tx_id))
        return b''

    def use_db(self, name):
        old = self.engine.db_name
        self.engine.use(name)
        return envchange(1, bvarchar(name), bvarchar(old))

    def run(self, sql, params, done_tok):
        """Runs one batch; returns (tokens, ok). done_tok is 0xFD (batch) or 0xFF (inside an RPC)."""
        out = bytearray()
        err = None
        if self.server.verbose:
            print('[%s] %s' % (self.engine.db_name, sql.strip()), flush=True)
        try:
            results = self.engine.execute(sql, params)
        except tsql.SqlError as e:
            results, err = getattr(e, 'results', []), e
            print('error %d: %s' % (e.number, e.message), flush=True)
        except Exception as e:  # a statement form the stand-in does not know: a SQL error, not a lost connection
            traceback.print_exc()
            results, err = [], tsql.SqlError(50000, 'The SQL Server stand-in could not run the statement: %r' % e)
        for res in results:
            if res.kind == 'use':
                out += self.use_db(res.name)
            elif res.kind == 'tx':
                out += self.tx_env(res.name)
            elif res.columns is not None:
                out += result_set_tokens(res.columns, res.types, res.rows)
                out += done(done_tok, DONE_MORE | DONE_COUNT, CURCMD['SELECT'], len(res.rows))
            elif res.count is not None:
                out += done(done_tok, DONE_MORE | DONE_COUNT, CURCMD.get(res.verb, 0), res.count)
        if err is not None:
            if err.tx_change:
                out += self.tx_env(err.tx_change)
            out += error_token(err.number, err.message, err.severity)
            out += done(done_tok, DONE_MORE | DONE_ERROR)
        if done_tok == 0xFD:
            out += done(0xFD, 0 if err is None else DONE_ERROR)
        return bytes(out), err is None

    def rpc(self, r):
        out = bytearray()
        while not r.eof():
            n = r.u16()
            proc = r.u16() if n == 0xFFFF else r.take(n * 2).decode('utf-16-le')
            r.u16()
            params = []
            while not r.eof() and r.d[r.p] not in (0x80, 0xFF):
                name = r.bvarchar()
                r.u8()
                ty, val = read_typed_value(r)
                params.append((name, ty, val))
            if not r.eof():
                r.u8()
            if proc == SP_EXECUTESQL or (isinstance(proc, str) and proc.lower().split('.')[-1] == 'sp_executesql'):
                stmt = params[0][2] if params else ''
                values = {name.lstrip('@').lower(): (ty, val) for name, ty, val in params[2:]}
                decl = params[1][2] if len(params) > 1 else ''
                toks, ok = self.run(stmt or '', tsql.bind_declared(decl, values), 0xFF)
                out += toks
                if ok:
                    out += b'\x79' + struct.pack('<i', 0)
                out += done(0xFE, (DONE_MORE if not r.eof() else 0) | (0 if ok else DONE_ERROR))
            else:
                out += error_token(2812, "Could not find stored procedure '%s'." % proc) + done(0xFE, DONE_ERROR)
        return out

    def transaction_request(self, r):
        kind = r.u16()
        try:
            if kind == 5:
                change = self.engine.begin()
            elif kind == 7:
                change = self.engine.commit()
            elif kind == 8:
                change = self.engine.rollback()
            else:
                return error_token(50000, 'transaction request %d is not supported' % kind) + done(0xFD, DONE_ERROR)
        except tsql.SqlError as e:
            return error_token(e.number, e.message, e.severity) + done(0xFD, DONE_ERROR)
        return self.tx_env(change) + done(0xFD, 0)


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    ap = argparse.ArgumentParser(description='SQL Server stand-in (TDS to SQLite) for tests')
    ap.add_argument('--port', type=int, required=True)
    ap.add_argument('--data', help='folder for the database files (default: a temporary folder)')
    ap.add_argument('--login', action='append', default=[], help='USER:PASSWORD accepted (default: any)')
    ap.add_argument('--verbose', action='store_true', help='print each statement')
    a = ap.parse_args()
    tmp = None
    if not a.data:
        tmp = a.data = tempfile.mkdtemp(prefix='sqlstandin-')
    os.makedirs(a.data, exist_ok=True)
    if not os.listdir(a.data):
        # a new data folder: the outside databases the stand-in holds (<name>.sql beside this file) are loaded
        here = os.path.dirname(os.path.abspath(__file__))
        for sql in sorted(f for f in os.listdir(here) if f.endswith('.sql')):
            engine = tsql.Engine(a.data, sql[:-4])
            with open(os.path.join(here, sql), encoding='utf-8') as fh:
                engine.execute(fh.read(), {})
            engine.close()
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    srv = Server(('127.0.0.1', a.port), Session)
    srv.data_dir = a.data
    srv.logins = dict(x.split(':', 1) for x in a.login)
    srv.verbose = a.verbose
    print('sql stand-in listening on 127.0.0.1:%d, data in %s' % (a.port, a.data), flush=True)
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        srv.server_close()
        if tmp:
            shutil.rmtree(tmp, ignore_errors=True)


if __name__ == '__main__':
    main()
