# Part of the SQL Server stand-in (see tds_server.py): runs T-SQL batches on SQLite. It splits a
# batch into statements (IF/ELSE, BEGIN/END, TRY/CATCH, variables), rewrites the T-SQL forms the
# project uses ([names], TOP, N'..', GETUTCDATE/NEWID/ISNULL/DATEADD/..., OBJECT_ID, sys.* and
# INFORMATION_SCHEMA views, @@ROWCOUNT, CREATE/ALTER TABLE with T-SQL types and constraints,
# MERGE, OUTPUT) and types each result column the way SQL Server would.
import datetime
import decimal
import json
import os
import re
import sqlite3
import time
import uuid


class SqlError(Exception):
    def __init__(self, number, message, severity=16, tx_change=None):
        super().__init__(message)
        self.number, self.message, self.severity, self.tx_change = number, message, severity, tx_change


class _Return(Exception):
    pass


# ---------------------------------------------------------------- date and time values
class DT:
    """A date plus 100 ns ticks of the day; stored in SQLite as 'YYYY-MM-DD HH:MM:SS.fffffff'."""
    RX = re.compile(r'^\s*(\d{4})-(\d{2})-(\d{2})(?:[ T](\d{1,2}):(\d{2})(?::(\d{2})(?:\.(\d{1,7})\d*)?)?)?\s*(Z|[+-]\d{2}:?\d{2})?\s*$')

    def __init__(self, date, ticks):
        self.date, self.ticks = date, ticks

    @staticmethod
    def from_parts(date, ticks):
        return DT(date, ticks)

    @staticmethod
    def parse(s):
        m = DT.RX.match(s)
        if not m:
            return None
        y, mo, d, h, mi, se, fr = m.groups()[:7]
        ticks = ((int(h or 0) * 60 + int(mi or 0)) * 60 + int(se or 0)) * 10 ** 7 + int((fr or '0').ljust(7, '0'))
        return DT(datetime.date(int(y), int(mo), int(d)), ticks)

    @staticmethod
    def coerce(v):
        if isinstance(v, DT):
            return v
        r = DT.parse(str(v))
        if r is None:
            raise SqlError(241, 'Conversion failed when converting date and/or time from character string.')
        return r

    @staticmethod
    def from_datetime(d):
        return DT(d.date(), ((d.hour * 60 + d.minute) * 60 + d.second) * 10 ** 7 + d.microsecond * 10)

    def to_datetime(self):
        return datetime.datetime.combine(self.date, datetime.time()) + datetime.timedelta(microseconds=self.ticks // 10)

    def __str__(self):
        s, f = divmod(self.ticks, 10 ** 7)
        return '%s %02d:%02d:%02d.%07d' % (self.date.isoformat(), s // 3600, s // 60 % 60, s % 60, f)


def now_text(local=False):
    return str(DT.from_datetime(datetime.datetime.now() if local else datetime.datetime.utcnow()))


# ---------------------------------------------------------------- tokens
TOKEN_RE = re.compile(r"""
 (?P<ws>\s+) | (?P<cm>--[^\n]*|/\*.*?\*/)
|(?P<str>[Nn]?'(?:[^']|'')*')
|(?P<br>\[(?:[^\]]|\]\])*\]) | (?P<dq>"(?:[^"]|"")*")
|(?P<hex>0[xX][0-9a-fA-F]*)
|(?P<num>(?:\d+\.?\d*|\.\d+)(?:[eE][+-]?\d+)?)
|(?P<gvar>@@\w+) | (?P<var>@\w+)
|(?P<id>[A-Za-z_#][\w#$@]*)
|(?P<op><>|!=|>=|<=|!<|!>|\|\||[-+*/%=<>(),.;&|^~!:])
""", re.S | re.X)


class Tok:
    __slots__ = ('kind', 'text', 'val', 'up')

    def __init__(self, kind, text):
        self.kind, self.text = kind, text
        if kind == 'br':
            self.val = text[1:-1].replace(']]', ']')
        elif kind == 'dq':
            self.val = text[1:-1].replace('""', '"')
        elif kind == 'str':
            self.val = text[text.index("'") + 1:-1].replace("''", "'")
        else:
            self.val = text
        self.up = text.upper() if kind == 'id' else ''

    def __repr__(self):
        return self.text


def tokenize(sql):
    toks, pos = [], 0
    while pos < len(sql):
        m = TOKEN_RE.match(sql, pos)
        if not m:
            raise SqlError(102, "Incorrect syntax near '%s'." % sql[pos:pos + 10])
        pos = m.end()
        if m.lastgroup not in ('ws', 'cm'):
            toks.append(Tok(m.lastgroup, m.group()))
    return toks


def is_name(t):
    return t is not None and t.kind in ('id', 'br', 'dq')


def q(name):
    return '`' + name.replace('`', '``') + '`'


def lit(v):
    return "'" + str(v).replace("'", "''") + "'"


def match_paren(toks, i):
    """Index of the ')' that closes toks[i] == '('."""
    depth = 0
    for j in range(i, len(toks)):
        if toks[j].text == '(':
            depth += 1
        elif toks[j].text == ')':
            depth -= 1
            if depth == 0:
                return j
    raise SqlError(102, "Incorrect syntax near '('.")


def split_top(toks, sep=','):
    parts, cur, depth = [], [], 0
    for t in toks:
        if t.text == '(':
            depth += 1
        elif t.text == ')':
            depth -= 1
        if depth == 0 and t.kind == 'op' and t.text == sep:
            parts.append(cur)
            cur = []
        else:
            cur.append(t)
    parts.append(cur)
    return parts


def find_top(toks, words, start=0):
    depth = 0
    for j in range(start, len(toks)):
        t = toks[j]
        if t.text == '(':
            depth += 1
        elif t.text == ')':
            depth -= 1
        elif depth == 0 and t.up in words:
            return j
    return -1


STARTERS = {'SELECT', 'INSERT', 'UPDATE', 'DELETE', 'MERGE', 'IF', 'ELSE', 'BEGIN', 'END', 'CREATE', 'ALTER', 'DROP',
            'DECLARE', 'SET', 'USE', 'WITH', 'TRUNCATE', 'EXEC', 'EXECUTE', 'PRINT', 'RETURN', 'COMMIT', 'ROLLBACK',
            'SAVE', 'WHILE', 'BREAK', 'CONTINUE', 'RAISERROR', 'THROW', 'GO'}


def stmt_end(toks, i):
    kind, n = toks[i].up, len(toks)
    if kind == 'MERGE' or (kind == 'CREATE' and i + 1 < n and toks[i + 1].up in ('VIEW', 'PROCEDURE', 'PROC', 'FUNCTION', 'TRIGGER')):
        j = i + 1
        while j < n and not (toks[j].text == ';' and kind == 'MERGE'):
            j += 1
        return j
    depth = case = 0
    body = False
    j = i + 1
    while j < n:
        t = toks[j]
        if t.text == '(':
            depth += 1
        elif t.text == ')':
            depth -= 1
        elif depth == 0 and t.text == ';':
            break
        elif depth == 0 and t.kind == 'id':
            u = t.up
            prev = toks[j - 1].up
            nxt = toks[j + 1] if j + 1 < n else None
            if u == 'CASE':
                case += 1
            elif u == 'END' and case:
                case -= 1
            elif u == 'ELSE' and case:
                pass
            elif u in STARTERS:
                if prev == 'ON' and u in ('DELETE', 'UPDATE'):
                    pass
                elif u == 'SELECT' and prev in ('UNION', 'ALL', 'EXCEPT', 'INTERSECT'):
                    pass
                elif kind in ('INSERT', 'WITH') and not body and u in ('SELECT', 'INSERT', 'UPDATE', 'DELETE', 'MERGE', 'EXEC', 'EXECUTE'):
                    body = True
                elif kind == 'UPDATE' and u == 'SET' and not body:
                    body = True
                elif kind == 'WITH' and body and u == 'SET':
                    pass
                elif u == 'ALTER' and nxt is not None and nxt.up == 'COLUMN':
                    pass
                elif u == 'DROP' and kind == 'ALTER' and nxt is not None and nxt.up in ('CONSTRAINT', 'COLUMN'):
                    pass
                elif u == 'WITH' and nxt is not None and (nxt.text == '(' or nxt.up in ('CHECK', 'NOCHECK', 'TIES')):
                    pass
                elif u == 'SET' and kind == 'ALTER':
                    pass
                else:
                    break
        j += 1
    return j


def cond_end(toks, i):
    depth = case = 0
    for j in range(i, len(toks)):
        t = toks[j]
        if t.text == '(':
            depth += 1
        elif t.text == ')':
            depth -= 1
        elif depth == 0 and t.up == 'CASE':
            case += 1
        elif depth == 0 and t.up == 'END' and case:
            case -= 1
        elif depth == 0 and t.up in STARTERS and not case:
            return j
    raise SqlError(102, 'Incorrect syntax near the end of the IF condition.')


def parse_block(toks):
    nodes, i = [], 0
    while i < len(toks):
        if toks[i].text == ';' or toks[i].up == 'GO':
            i += 1
            continue
        node, i = parse_statement(toks, i)
        nodes.append(node)
    return nodes


def parse_statement(toks, i):
    while i < len(toks) and toks[i].text == ';':
        i += 1
    if i >= len(toks):
        return ('block', []), i
    t = toks[i]
    nxt = toks[i + 1].up if i + 1 < len(toks) else ''
    if t.up in ('IF', 'WHILE'):
        j = cond_end(toks, i + 1)
        body, k = parse_statement(toks, j)
        els = None
        m = k
        while m < len(toks) and toks[m].text == ';':
            m += 1
        if t.up == 'IF' and m < len(toks) and toks[m].up == 'ELSE':
            els, k = parse_statement(toks, m + 1)
        return (t.up.lower(), toks[i + 1:j], body, els), k
    if t.up == 'BEGIN' and nxt not in ('TRAN', 'TRANSACTION', 'DISTRIBUTED'):
        k = i + (2 if nxt in ('TRY', 'CATCH') else 1)
        body = []
        while True:
            while k < len(toks) and toks[k].text == ';':
                k += 1
            if k >= len(toks):
                raise SqlError(102, "Incorrect syntax: missing END.")
            if toks[k].up == 'END':
                break
            node, k = parse_statement(toks, k)
            body.append(node)
        k += 1
        if nxt == 'TRY':
            k += 1  # END TRY
            while k < len(toks) and toks[k].text == ';':
                k += 1
            catch = None
            if k + 1 < len(toks) and toks[k].up == 'BEGIN' and toks[k + 1].up == 'CATCH':
                catch, k = parse_statement(toks, k)
            return ('try', body, catch), k
        if nxt == 'CATCH':
            return ('block', body), k + 1
        return ('block', body), k
    j = stmt_end(toks, i)
    return ('stmt', toks[i:j]), j


# ---------------------------------------------------------------- result typing
TYPE_MAP = {'int': 'int', 'bigint': 'bigint', 'smallint': 'smallint', 'tinyint': 'tinyint', 'bit': 'bit',
            'float': 'float', 'real': 'real', 'datetime': 'datetime', 'smalldatetime': 'datetime',
            'datetime2': 'datetime2', 'datetimeoffset': 'datetime2', 'date': 'date', 'uniqueidentifier': 'uniqueidentifier',
            'decimal': 'decimal', 'numeric': 'decimal', 'money': 'decimal', 'smallmoney': 'decimal',
            'varbinary': 'varbinary', 'binary': 'varbinary', 'image': 'varbinary', 'rowversion': 'varbinary',
            'timestamp': 'varbinary'}
TEXT_TYPES = ('nvarchar', 'varchar', 'nchar', 'char', 'ntext', 'xml', 'sysname', 'time')


class Tagged:
    __slots__ = ('ty', 'raw')

    def __init__(self, ty, raw):
        self.ty, self.raw = ty, raw


for _name in list(TYPE_MAP) + list(TEXT_TYPES):
    sqlite3.register_converter(_name, (lambda n: lambda b: Tagged(n, b))(_name))

GUID_RX = re.compile(r'^[0-9A-F]{8}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{12}$')


def untag(v):
    """(result type, python value) of one fetched value."""
    if not isinstance(v, Tagged):
        return None, v
    ty = TYPE_MAP.get(v.ty, 'nvarchar')
    raw = v.raw
    try:
        if ty in ('int', 'bigint', 'smallint', 'tinyint'):
            f = float(raw)
            return ty, int(f)
        if ty == 'bit':
            return ty, float(raw) != 0
        if ty in ('float', 'real'):
            return ty, float(raw)
        if ty == 'decimal':
            return ty, decimal.Decimal(raw.decode())
        if ty in ('datetime', 'datetime2', 'date'):
            return ty, DT.coerce(raw.decode())
        if ty == 'uniqueidentifier':
            s = raw.decode().upper() if len(raw) != 16 else str(uuid.UUID(bytes_le=raw)).upper()
            uuid.UUID(s)
            return ty, s
        if ty == 'varbinary':
            return ty, bytes(raw)
    except (ValueError, decimal.InvalidOperation, UnicodeDecodeError):
        raise SqlError(245, "Conversion failed when converting the value to data type %s." % v.ty)
    return 'nvarchar', raw.decode('utf-8', 'replace')


def column_type(tagged_types, values, hint):
    ty = next((t for t in tagged_types if t), None) or hint
    vals = [v for v in values if v is not None]
    if ty is None:
        if vals and all(isinstance(v, bool) for v in vals):
            ty = 'bit'
        elif vals and all(isinstance(v, int) for v in vals):
            ty = 'int' if all(-2 ** 31 <= v < 2 ** 31 for v in vals) else 'bigint'
        elif vals and all(isinstance(v, (int, float)) for v in vals):
            ty = 'float'
        elif vals and all(isinstance(v, bytes) for v in vals):
            ty = 'varbinary'
        elif vals and all(isinstance(v, str) and DT.parse(v) and len(v) >= 19 for v in vals):
            ty = 'datetime2'
        elif vals and all(isinstance(v, str) and GUID_RX.match(v) for v in vals):
            ty = 'uniqueidentifier'
        else:
            ty = 'nvarchar'
    if ty == 'decimal':
        scale = 0
        for v in vals:
            e = decimal.Decimal(str(v)).as_tuple().exponent
            scale = max(scale, -e if isinstance(e, int) else 0)
        ty = 'decimal:%d' % min(scale, 10)
    if ty == 'nvarchar' and any(len(str(v)) > 4000 for v in vals):
        ty = 'nvarchar(max)'
    if ty == 'varbinary' and any(len(v) > 8000 for v in vals if isinstance(v, bytes)):
        ty = 'varbinary(max)'
    if ty in ('int', 'bigint', 'smallint', 'tinyint', 'bit', 'float', 'real') and any(isinstance(v, str) for v in vals):
        ty = 'nvarchar'
    return ty


def py_to_sqlite(v):
    if isinstance(v, bool):
        return int(v)
    if isinstance(v, DT):
        return str(v)
    if isinstance(v, decimal.Decimal):
        return int(v) if v == v.to_integral_value() else float(v)
    return v


# ---------------------------------------------------------------- parameters of sp_executesql
MISSING = object()


def bind_declared(decl, values):
    """Parameters declared in @params; a declared parameter without a value stays MISSING."""
    out = {}
    for name, (ty, val) in values.items():
        out[name] = val
    for part in split_top(tokenize(decl or '')):
        if part and part[0].kind == 'var':
            name = part[0].text[1:].lower()
            if name not in out:
                out[name] = MISSING
    return out


# ---------------------------------------------------------------- SQL functions registered in SQLite
def _dt(v):
    return None if v is None else DT.coerce(v)


DATEPARTS = {'year': 'year', 'yy': 'year', 'yyyy': 'year', 'quarter': 'quarter', 'qq': 'quarter', 'q': 'quarter',
             'month': 'month', 'mm': 'month', 'm': 'month', 'dayofyear': 'day', 'dy': 'day', 'y': 'day',
             'day': 'day', 'dd': 'day', 'd': 'day', 'week': 'week', 'wk': 'week', 'ww': 'week',
             'weekday': 'day', 'dw': 'weekday', 'hour': 'hour', 'hh': 'hour', 'minute': 'minute', 'mi': 'minute',
             'n': 'minute', 'second': 'second', 'ss': 'second', 's': 'second', 'millisecond': 'millisecond',
             'ms': 'millisecond', 'microsecond': 'microsecond', 'mcs': 'microsecond', 'nanosecond': 'nanosecond', 'ns': 'nanosecond'}
TICKS = {'week': 7 * 864 * 10 ** 9, 'day': 864 * 10 ** 9, 'hour': 36 * 10 ** 9, 'minute': 6 * 10 ** 8, 'second': 10 ** 7,
         'millisecond': 10 ** 4, 'microsecond': 10, 'nanosecond': 0.01}


def f_dateadd(part, n, d):
    if d is None or n is None:
        return None
    part, d, n = DATEPARTS.get(part.lower(), part.lower()), DT.coerce(d), int(n)
    if part in ('year', 'quarter', 'month'):
        months = n * {'year': 12, 'quarter': 3, 'month': 1}[part]
        y, m = divmod(d.date.year * 12 + d.date.month - 1 + months, 12)
        day = min(d.date.day, [31, 29 if (y % 4 == 0 and y % 100) or y % 400 == 0 else 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31][m])
        return str(DT(datetime.date(y, m + 1, day), d.ticks))
    total = d.date.toordinal() * TICKS['day'] + d.ticks + int(n * TICKS[part])
    days, ticks = divmod(total, TICKS['day'])
    return str(DT(datetime.date.fromordinal(days), ticks))


def f_datediff(part, a, b):
    if a is None or b is None:
        return None
    part, a, b = DATEPARTS.get(part.lower(), part.lower()), DT.coerce(a), DT.coerce(b)
    if part == 'year':
        return b.date.year - a.date.year
    if part == 'quarter':
        return (b.date.year * 4 + (b.date.month - 1) // 3) - (a.date.year * 4 + (a.date.month - 1) // 3)
    if part == 'month':
        return (b.date.year * 12 + b.date.month) - (a.date.year * 12 + a.date.month)
    if part == 'week':
        return ((b.date.toordinal() + 1) // 7) - ((a.date.toordinal() + 1) // 7)
    unit = TICKS[part]
    return int((b.date.toordinal() * TICKS['day'] + b.ticks) // unit - (a.date.toordinal() * TICKS['day'] + a.ticks) // unit)


def f_datepart(part, d):
    if d is None:
        return None
    part, d = DATEPARTS.get(part.lower(), part.lower()), DT.coerce(d)
    if part in ('year', 'month', 'day'):
        return getattr(d.date, part)
    if part == 'quarter':
        return (d.date.month - 1) // 3 + 1
    if part == 'weekday':
        return (d.date.isoweekday() % 7) + 1
    if part == 'week':
        return int(d.date.strftime('%U')) + 1
    s = d.ticks // 10 ** 7
    return {'hour': s // 3600, 'minute': s // 60 % 60, 'second': s % 60, 'millisecond': d.ticks // 10 ** 4 % 1000}.get(part, 0)


def f_cast_dt(v, kind):
    if v is None:
        return None
    d = DT.coerce(v)
    return str(DT(d.date, 0)) if kind == 'date' else str(d)


def f_objname(s):
    if s is None:
        return None
    parts = [p for p in re.findall(r'\[((?:[^\]]|\]\])*)\]|"([^"]*)"|([^.\[\]"]+)|(?<=\.)(?=\.)', str(s))]
    names = [a or b or c for a, b, c in parts]
    return names[-1].replace(']]', ']') if names else s


def f_charindex(a, b, start=1):
    if a is None or b is None:
        return None
    return str(b).lower().find(str(a).lower(), max(int(start or 1), 1) - 1) + 1


def f_concat(*args):
    return ''.join('' if a is None else (str(DT.coerce(a)) if isinstance(a, DT) else str(a)) for a in args)


# ---------------------------------------------------------------- the engine, one per client connection
class Result:
    def __init__(self, kind, columns=None, types=None, rows=None, count=None, verb=None, name=None):
        self.kind, self.columns, self.types, self.rows, self.count, self.verb, self.name = kind, columns, types, rows, count, verb, name


CATALOG = """
CREATE TEMP VIEW sys_objects AS SELECT m.rowid AS object_id, m.name COLLATE NOCASE AS name, 1 AS schema_id,
  CASE m.type WHEN 'table' THEN 'U' ELSE 'V' END AS type, CASE m.type WHEN 'table' THEN 'USER_TABLE' ELSE 'VIEW' END AS type_desc
  FROM main.sqlite_master m WHERE m.type IN ('table','view') AND m.name NOT LIKE 'sqlite%' AND m.name NOT LIKE '\\_\\_tds%' ESCAPE '\\';
CREATE TEMP VIEW sys_tables AS SELECT object_id, name, schema_id, type, type_desc FROM sys_objects WHERE type = 'U';
CREATE TEMP VIEW sys_views AS SELECT object_id, name, schema_id, type, type_desc FROM sys_objects WHERE type = 'V';
CREATE TEMP VIEW sys_schemas AS SELECT 1 AS schema_id, 'dbo' AS name;
CREATE TEMP VIEW sys_columns AS SELECT o.object_id AS object_id, c.name COLLATE NOCASE AS name, c.cid + 1 AS column_id,
  lower(CASE WHEN instr(c.type,'(') THEN substr(c.type,1,instr(c.type,'(')-1) ELSE c.type END) AS type_name,
  CASE WHEN c."notnull" THEN 0 ELSE 1 END AS is_nullable, 0 AS is_identity,
  CASE WHEN instr(c.type,'(-1)') THEN -1 WHEN instr(c.type,'(') THEN CAST(substr(c.type,instr(c.type,'(')+1) AS INTEGER) * (CASE WHEN lower(c.type) LIKE 'n%' THEN 2 ELSE 1 END) ELSE 8 END AS max_length
  FROM sys_objects o JOIN pragma_table_info(o.name) c;
CREATE TEMP VIEW sys_foreign_keys AS SELECT f.rowid + 1000000000 AS object_id, f.name AS name,
  (SELECT object_id FROM sys_objects WHERE name = f.tbl) AS parent_object_id,
  (SELECT object_id FROM sys_objects WHERE name = f.reftbl) AS referenced_object_id,
  'F' AS type, CASE f.ondelete WHEN '' THEN 0 ELSE 1 END AS delete_referential_action FROM main.__tds_fk f;
CREATE TEMP VIEW sys_foreign_key_columns AS SELECT f.rowid + 1000000000 AS constraint_object_id, k.seq + 1 AS constraint_column_id,
  (SELECT object_id FROM sys_objects WHERE name = f.tbl) AS parent_object_id,
  (SELECT cid + 1 FROM pragma_table_info(f.tbl) WHERE name = json_extract(f.cols, '$[' || k.seq || ']')) AS parent_column_id,
  (SELECT object_id FROM sys_objects WHERE name = f.reftbl) AS referenced_object_id,
  (SELECT cid + 1 FROM pragma_table_info(f.reftbl) WHERE name = json_extract(f.refcols, '$[' || k.seq || ']')) AS referenced_column_id
  FROM main.__tds_fk f JOIN (SELECT key AS seq, value, j.fid FROM (SELECT rowid AS fid, cols FROM main.__tds_fk) j, json_each(j.cols)) k ON k.fid = f.rowid;
CREATE TEMP VIEW sys_indexes AS SELECT o.object_id AS object_id, substr(i.name, length(o.name) + 2) AS name,
  i."unique" AS is_unique, CASE i.origin WHEN 'pk' THEN 1 ELSE 0 END AS is_primary_key, i.seq + 1 AS index_id
  FROM sys_objects o JOIN pragma_index_list(o.name) i WHERE i.name NOT LIKE 'sqlite_autoindex%' OR i.origin = 'pk';
CREATE TEMP VIEW information_schema_tables AS SELECT NULL AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, name AS TABLE_NAME,
  CASE type WHEN 'U' THEN 'BASE TABLE' ELSE 'VIEW' END AS TABLE_TYPE FROM sys_objects;
CREATE TEMP VIEW information_schema_columns AS SELECT NULL AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, o.name AS TABLE_NAME,
  c.name COLLATE NOCASE AS COLUMN_NAME, c.column_id AS ORDINAL_POSITION, c.type_name AS DATA_TYPE,
  CASE c.is_nullable WHEN 1 THEN 'YES' ELSE 'NO' END AS IS_NULLABLE,
  CASE WHEN c.type_name LIKE '%char%' THEN CASE c.max_length WHEN -1 THEN -1 ELSE c.max_length / (CASE WHEN c.type_name LIKE 'n%' THEN 2 ELSE 1 END) END END AS CHARACTER_MAXIMUM_LENGTH
  FROM sys_objects o JOIN sys_columns c ON c.object_id = o.object_id;
"""

DML = ('SELECT', 'INSERT', 'UPDATE', 'DELETE', 'WITH')
HINTS = {'NOLOCK', 'READUNCOMMITTED', 'UPDLOCK', 'ROWLOCK', 'HOLDLOCK', 'READPAST', 'TABLOCK', 'TABLOCKX', 'PAGLOCK',
         'SERIALIZABLE', 'REPEATABLEREAD', 'READCOMMITTED', 'XLOCK', 'NOWAIT', 'INDEX', 'FORCESEEK'}


class Engine:
    def __init__(self, data_dir, db_name):
        self.data_dir = data_dir
        self.conn = None
        self.tx_id = 0
        self.tx_depth = 0
        self.nocount = False
        self.use(db_name)

    # ------------------------------------------------------------ databases and transactions
    def db_path(self, name):
        safe = re.sub(r'[^\w.-]', '_', name.lower())
        return os.path.join(self.data_dir, safe + '.sqlite')

    def use(self, name):
        if self.tx_depth:
            self.rollback()
        if self.conn is not None:
            self.conn.close()
        c = sqlite3.connect(self.db_path(name), timeout=30, isolation_level=None, detect_types=sqlite3.PARSE_DECLTYPES,
                            check_same_thread=False)
        c.execute('PRAGMA journal_mode=WAL')
        c.execute('PRAGMA busy_timeout=30000')
        c.execute('PRAGMA legacy_alter_table=ON')
        c.execute('CREATE TABLE IF NOT EXISTS __tds_tables (name CLOB PRIMARY KEY COLLATE NOCASE, model CLOB)')
        c.execute('CREATE TABLE IF NOT EXISTS __tds_fk (name CLOB COLLATE NOCASE, tbl CLOB COLLATE NOCASE, cols CLOB, reftbl CLOB COLLATE NOCASE, refcols CLOB, ondelete CLOB)')
        c.executescript(CATALOG)
        c.create_function('tsql_newid', 0, lambda: str(uuid.uuid4()).upper())
        c.create_function('tsql_dateadd', 3, f_dateadd)
        c.create_function('tsql_datediff', 3, f_datediff)
        c.create_function('tsql_datepart', 2, f_datepart)
        c.create_function('tsql_cast_dt', 2, f_cast_dt)
        c.create_function('tsql_objname', 1, f_objname, deterministic=True)
        c.create_function('tsql_charindex', -1, f_charindex)
        c.create_function('tsql_concat', -1, f_concat)
        c.create_function('tsql_len', 1, lambda s: None if s is None else len(str(s).rstrip(' ')))
        c.create_function('tsql_floor', 1, lambda x: None if x is None else int(x // 1))
        c.create_function('tsql_ceiling', 1, lambda x: None if x is None else int(-(-x // 1)))
        c.create_function('tsql_identity', 2, lambda t, col: c.execute('SELECT IFNULL(MAX(%s), 0) + 1 FROM %s' % (q(col), q(t))).fetchone()[0])
        c.create_function('tsql_db_id', 1, lambda n: 1 if n is None or os.path.exists(self.db_path(n)) else None)
        self.conn = c
        self.db_name = name
        self.rowcount = 0
        self.identity = None

    def close(self):
        try:
            if self.tx_depth:
                self.conn.execute('ROLLBACK')
            self.conn.close()
        except sqlite3.Error:
            pass

    def begin(self):
        self.tx_depth += 1
        if self.tx_depth > 1:
            return None
        try:
            self.conn.execute('BEGIN IMMEDIATE')
        except sqlite3.Error as e:
            self.tx_depth = 0
            raise self.error(e)
        self.tx_id += 1
        return 'begin'

    def commit(self):
        if not self.tx_depth:
            raise SqlError(3902, 'The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.')
        self.tx_depth -= 1
        if self.tx_depth:
            return None
        self.conn.execute('COMMIT')
        return 'commit'

    def rollback(self):
        if not self.tx_depth:
            raise SqlError(3903, 'The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.')
        self.tx_depth = 0
        self.conn.execute('ROLLBACK')
        return 'rollback'

    def reset(self):
        self.nocount = False
        return self.rollback() if self.tx_depth else None

    # ------------------------------------------------------------ errors
    def error(self, e):
        msg = str(e).replace('`', '')
        m = re.search(r'no such table: (?:\w+\.)?(.+)', msg)
        if m:
            return SqlError(208, "Invalid object name '%s'." % m.group(1))
        m = re.search(r'no such column: (.+)', msg) or re.search(r'has no column named (.+)', msg)
        if m:
            return SqlError(207, "Invalid column name '%s'." % m.group(1).split('.')[-1])
        m = re.search(r'(?:UNIQUE|PRIMARY KEY) constraint failed: (.+)', msg)
        if m:
            return SqlError(2627, 'Violation of PRIMARY KEY or UNIQUE KEY constraint. Cannot insert duplicate key (%s).' % m.group(1), 14)
        m = re.search(r'NOT NULL constraint failed: (.+)', msg)
        if m:
            return SqlError(515, "Cannot insert the value NULL into column '%s'; column does not allow nulls. INSERT fails." % m.group(1))
        m = re.search(r'table "?([^" ]+)"? already exists', msg) or re.search(r'index (\S+) already exists', msg)
        if m:
            return SqlError(2714, "There is already an object named '%s' in the database." % m.group(1))
        if 'database is locked' in msg:
            return SqlError(1222, 'Lock request time out period exceeded.')
        if 'syntax error' in msg or 'incomplete input' in msg:
            return SqlError(102, 'Incorrect syntax: ' + msg, 15)
        return SqlError(50000, msg)

    def sql(self, text, args=(), fetch=False):
        for attempt in range(200):
            try:
                cur = self.conn.execute(text, args)
                rows = cur.fetchall() if cur.description is not None or fetch else None
                return cur, rows
            except sqlite3.OperationalError as e:
                # another connection writes: a statement outside a transaction waits and retries
                if 'locked' not in str(e) or self.tx_depth or self.conn.in_transaction or attempt == 199:
                    raise self.error(e) from None
                time.sleep(0.05)
            except sqlite3.Error as e:
                raise self.error(e) from None

    # ------------------------------------------------------------ batches
    def execute(self, sql, params):
        self.vars = dict(params)
        self.results = []
        try:
            self.run_nodes(parse_block(tokenize(sql)))
        except _Return:
            pass
        except SqlError as e:
            if self.tx_depth and e.number in (1205,):
                e.tx_change = self.rollback()
            raise SqlErrorWithResults.wrap(e, self.results)
        return self.results

    def run_nodes(self, nodes):
        for n in nodes:
            self.run_node(n)

    def run_node(self, n):
        kind = n[0]
        if kind == 'block':
            self.run_nodes(n[1])
        elif kind == 'if':
            if self.truth(n[1]):
                self.run_node(n[2])
            elif n[3] is not None:
                self.run_node(n[3])
        elif kind == 'while':
            for _ in range(100000):
                if not self.truth(n[1]):
                    break
                self.run_node(n[2])
        elif kind == 'try':
            try:
                self.run_nodes(n[1])
            except SqlError as e:
                self.last_error = e
                if n[2] is not None:
                    self.run_node(n[2])
        else:
            self.statement(n[1])

    def truth(self, cond):
        text, args = self.xl(cond)
        _, rows = self.sql('SELECT CASE WHEN (%s) THEN 1 ELSE 0 END' % text, args)
        return rows[0][0] == 1

    def emit(self, r):
        if r.kind == 'count' and self.nocount:
            r.count = None
        self.results.append(r)

    # ------------------------------------------------------------ one statement
    def statement(self, toks):
        u = toks[0].up
        nxt = toks[1].up if len(toks) > 1 else ''
        if u in DML:
            return self.dml(toks)
        if u == 'MERGE':
            return self.merge(toks)
        if u == 'USE':
            name = toks[1].val
            self.emit(Result('use', name=name))
            return
        if u == 'BEGIN' or (u == 'SAVE'):
            ch = self.begin() if u == 'BEGIN' else None
            if ch:
                self.emit(Result('tx', name=ch))
            return
        if u == 'COMMIT':
            ch = self.commit()
            if ch:
                self.emit(Result('tx', name=ch))
            return
        if u == 'ROLLBACK':
            self.emit(Result('tx', name=self.rollback()))
            return
        if u == 'DECLARE':
            return self.declare(toks[1:])
        if u == 'SET':
            if toks[1].kind == 'var':
                return self.set_var(toks[1], toks[2:])
            if toks[1].up == 'NOCOUNT':
                self.nocount = toks[2].up == 'ON'
            return  # other SET options (ANSI, isolation level) change nothing here
        if u == 'CREATE':
            return self.create(toks)
        if u == 'ALTER' and nxt == 'TABLE':
            return self.alter_table(toks)
        if u == 'DROP':
            return self.drop(toks)
        if u == 'TRUNCATE':
            name = self.table_name(toks[2:])
            self.sql('DELETE FROM %s' % q(name))
            return
        if u in ('PRINT', 'GO'):
            return
        if u == 'RETURN':
            raise _Return()
        if u in ('RAISERROR', 'THROW'):
            args = split_top(toks[2:-1] if u == 'RAISERROR' else toks[1:])
            if u == 'RAISERROR':
                msg, sev = self.value(args[0]), int(self.value(args[1])) if len(args) > 1 else 16
                if sev >= 11:
                    raise SqlError(50000, str(msg), sev)
                return
            if not args or not args[0]:
                e = getattr(self, 'last_error', None) or SqlError(50000, 'THROW')
                raise e
            raise SqlError(int(self.value(args[0])), str(self.value(args[1])), 16)
        if u in ('EXEC', 'EXECUTE'):
            raise SqlError(2812, "Could not find stored procedure '%s'." % (toks[1].val if len(toks) > 1 else ''))
        raise SqlError(102, "Incorrect syntax near '%s'." % toks[0].text)

    def value(self, toks):
        text, args = self.xl(toks)
        _, rows = self.sql('SELECT ' + text, args)
        return rows[0][0] if not isinstance(rows[0][0], Tagged) else untag(rows[0][0])[1]

    def declare(self, toks):
        for part in split_top(toks):
            if not part:
                continue
            name = part[0].text[1:].lower()
            eq = next((k for k, t in enumerate(part) if t.text == '='), None)
            self.vars[name] = None if eq is None else py_to_sqlite(self.value(part[eq + 1:]))

    def set_var(self, var, toks):
        """SET @v = expr, or SET @v += expr (and -=, *=, /=)."""
        name = var.text[1:].lower()
        if name not in self.vars:
            raise SqlError(137, 'Must declare the scalar variable "%s".' % var.text)
        if toks[0].text != '=':
            toks = [var, toks[0], Tok('op', '(')] + toks[2:] + [Tok('op', ')')]
        else:
            toks = toks[1:]
        self.vars[name] = py_to_sqlite(self.value(toks))

    # ------------------------------------------------------------ SELECT / INSERT / UPDATE / DELETE
    def dml(self, toks):
        u = toks[0].up
        assigns = None
        if u == 'SELECT':
            items_end = find_top(toks, ('FROM', 'WHERE', 'GROUP', 'ORDER', 'UNION', 'HAVING', 'INTO'), 1)
            items = split_top(toks[1:items_end if items_end > 0 else len(toks)])
            if items and items[0] and items[0][0].kind == 'var' and len(items[0]) > 1 and items[0][1].text == '=':
                assigns = [it[0].text[1:].lower() for it in items]
                new = [Tok('id', 'SELECT')]
                for k, it in enumerate(items):
                    new += ([Tok('op', ',')] if k else []) + it[2:]
                toks = new + (toks[items_end:] if items_end > 0 else [])
        if u == 'INSERT' and len(toks) > 1 and toks[1].up != 'INTO':
            toks = [toks[0], Tok('id', 'INTO')] + toks[1:]
        toks, returning = self.output_clause(toks)
        text, args = self.xl(toks)
        if returning:
            text += ' RETURNING ' + returning
        cur, rows = self.sql(text, args)
        verb = 'SELECT' if u in ('SELECT',) else u
        if u == 'WITH':
            verb = next((t.up for t in toks if t.up in ('INSERT', 'UPDATE', 'DELETE')), 'SELECT')
        if assigns is not None:
            for row in rows[-1:]:
                for name, v in zip(assigns, row):
                    self.vars[name] = py_to_sqlite(untag(v)[1])
            self.rowcount = len(rows)
            return
        if rows is not None and cur.description is not None:
            self.rowcount = len(rows) if verb == 'SELECT' else max(cur.rowcount, len(rows))
            hints = self.select_hints(toks) if verb == 'SELECT' else {}
            self.emit(self.result_set(cur.description, rows, hints))
            if verb != 'SELECT':
                self.emit(Result('count', count=self.rowcount, verb=verb))
            return
        self.rowcount = max(cur.rowcount, 0)
        if verb == 'INSERT' and self.rowcount:
            self.note_identity(toks)
        self.emit(Result('count', count=self.rowcount, verb=verb))

    def note_identity(self, toks):
        k = find_top(toks, ('INTO',))
        name = toks[self.name_end(toks, k + 1)].val
        row = self.conn.execute('SELECT model FROM __tds_tables WHERE name = ?', (name,)).fetchone()
        col = next((c['name'] for c in json.loads(row[0])['cols'] if c.get('identity')), None) if row else None
        if col:
            self.identity = untag(self.conn.execute('SELECT %s FROM %s WHERE rowid = last_insert_rowid()' % (q(col), q(name))).fetchone()[0])[1]

    def result_set(self, description, rows, hints):
        names = ['' if '(' in d[0] else d[0] for d in description]
        out_rows, tags = [], [[] for _ in names]
        for row in rows:
            vals = []
            for k, v in enumerate(row):
                ty, pv = untag(v)
                tags[k].append(ty)
                vals.append(pv)
            out_rows.append(vals)
        types = [column_type(tags[k], [r[k] for r in out_rows], hints.get(k)) for k in range(len(names))]
        return Result('rows', columns=names, types=types, rows=out_rows)

    def output_clause(self, toks):
        """OUTPUT inserted.x / deleted.x of INSERT/UPDATE/DELETE becomes SQLite's RETURNING."""
        k = find_top(toks, ('OUTPUT',))
        if k < 0 or toks[0].up not in ('INSERT', 'UPDATE', 'DELETE'):
            return toks, None
        end = find_top(toks, ('VALUES', 'SELECT', 'WHERE', 'FROM', 'DEFAULT', 'INTO'), k + 1)
        end = len(toks) if end < 0 else end
        cols = [t for j, t in enumerate(toks[k + 1:end]) if not (t.up in ('INSERTED', 'DELETED') and toks[k + 2 + j].text == '.')]
        cols = [t for j, t in enumerate(cols) if not (t.text == '.' and (j == 0 or cols[j - 1].text in (',', '(')))]
        text, _ = self.xl(cols)
        return toks[:k] + toks[end:], text

    def select_hints(self, toks):
        """Types of the result columns as the statement names them (for NULL-only and computed
        columns, which SQLite reports without a declared type)."""
        hints = {}
        try:
            end = find_top(toks, ('FROM',), 1)
            if end < 0:
                return hints
            tables, order = {}, []
            j = end
            while j < len(toks):
                if toks[j].up in ('FROM', 'JOIN') and j + 1 < len(toks) and is_name(toks[j + 1]):
                    k = j + 1
                    while k + 2 < len(toks) and toks[k + 1].text == '.':
                        k += 2
                    name = toks[k].val
                    alias = toks[k + 1] if k + 1 < len(toks) else None
                    if alias is not None and alias.up == 'AS':
                        alias = toks[k + 2] if k + 2 < len(toks) else None
                    tables[name.lower()] = name
                    order.append(name)
                    if is_name(alias) and alias.up not in ('WHERE', 'JOIN', 'INNER', 'LEFT', 'RIGHT', 'ON', 'ORDER', 'GROUP', 'CROSS', 'OUTER', 'WITH'):
                        tables[alias.val.lower()] = name
                j += 1
            coltypes, columns = {}, {}
            for alias, name in tables.items():
                columns[name] = []
                for c in self.conn.execute('SELECT name, type FROM pragma_table_info(?)', (name,)).fetchall():
                    base = re.split(r'[ (]', c[1].lower())[0]
                    ty = TYPE_MAP.get(base, 'nvarchar' if base in TEXT_TYPES else None)
                    columns[name].append(ty)
                    coltypes[(alias, c[0].lower())] = coltypes.setdefault((None, c[0].lower()), ty)
            start = 1
            while toks[start].up in ('DISTINCT', 'ALL', 'TOP'):
                if toks[start].up == 'TOP':
                    start += 1 + (match_paren(toks, start + 1) - start if toks[start + 1].text == '(' else 1)
                else:
                    start += 1
            pos = 0
            for item in split_top(toks[start:end]):
                if item and item[-1].text == '*':
                    for name in (order if len(item) == 1 else [tables.get(item[0].val.lower(), item[0].val)]):
                        for ty in columns.get(name, []):
                            if ty:
                                hints[pos] = ty
                            pos += 1
                    continue
                ty = self.expr_type(item, coltypes)
                if ty:
                    hints[pos] = ty
                pos += 1
        except (SqlError, sqlite3.Error, IndexError):
            pass
        return hints

    def expr_type(self, item, coltypes):
        """SQL Server's type of a computed select item: COUNT, CAST/CONVERT, MAX/MIN/SUM/AVG/ISNULL of a column."""
        if not item:
            return None
        f = item[0].up
        if len(item) > 1 and item[1].text == '(':
            close = match_paren(item, 1)
            inner = item[2:close]
            if f == 'COUNT':
                return 'int'
            if f == 'COUNT_BIG':
                return 'bigint'
            if f in ('CAST', 'TRY_CAST', 'CONVERT', 'TRY_CONVERT'):
                tt = inner[find_top(inner, ('AS',)) + 1] if f.endswith('CAST') else inner[0]
                return TYPE_MAP.get(tt.val.lower(), 'nvarchar')
            if f in ('GETDATE', 'GETUTCDATE', 'DATEADD'):
                return 'datetime'
            if f in ('SYSUTCDATETIME', 'SYSDATETIME'):
                return 'datetime2'
            if f in ('MAX', 'MIN', 'SUM', 'AVG', 'ISNULL', 'COALESCE'):
                ty = self.expr_type(split_top(inner)[0], coltypes)
                return 'float' if f == 'AVG' and ty in ('int', 'bigint') else ty
            return None
        if is_name(item[0]):
            if len(item) >= 3 and item[1].text == '.' and is_name(item[2]):
                return coltypes.get((item[0].val.lower(), item[2].val.lower()))
            return coltypes.get((None, item[0].val.lower()))
        return None

    # ------------------------------------------------------------ MERGE
    def merge(self, toks):
        k = 1 + (toks[1].up == 'INTO')
        end = k
        while end + 2 < len(toks) and toks[end + 1].text == '.':
            end += 2
        target = toks[end].val
        j = end + 1
        talias = target
        if toks[j].up == 'AS':
            j += 1
        if toks[j].up != 'USING':
            talias = toks[j].val
            j += 1
        j += 1  # USING
        if toks[j].text == '(':
            close = match_paren(toks, j)
            src_toks = toks[j + 1:close]
            j = close + 1
        else:
            src_toks = [Tok('id', 'SELECT'), Tok('op', '*'), Tok('id', 'FROM'), toks[j]]
            j += 1
        if toks[j].up == 'AS':
            j += 1
        salias = toks[j].val
        j += 1
        colnames = None
        if toks[j].text == '(':
            close = match_paren(toks, j)
            colnames = [t.val for t in toks[j + 1:close] if is_name(t)]
            j = close + 1
        on_end = find_top(toks, ('WHEN',), j + 1)
        on_toks = toks[j + 1:on_end]
        if src_toks and src_toks[0].up == 'VALUES':
            src_sql, src_args = self.xl(src_toks)
        else:
            src_sql, src_args = self.xl(src_toks)
        self.sql('DROP TABLE IF EXISTS temp.__merge_src')
        if colnames:
            self.sql('CREATE TEMP TABLE __merge_src (%s)' % ', '.join(q(c) for c in colnames))
            self.sql('INSERT INTO temp.__merge_src %s' % src_sql, src_args)
        else:
            self.sql('CREATE TEMP TABLE __merge_src AS %s' % src_sql, src_args)
        on_sql, on_args = self.xl(on_toks)
        tq, sq = q(target), 'temp.__merge_src AS %s' % q(salias)
        self.sql('DROP TABLE IF EXISTS temp.__merge_new')
        self.sql('CREATE TEMP TABLE __merge_new AS SELECT %s.rowid AS rid FROM %s WHERE NOT EXISTS (SELECT 1 FROM %s AS %s WHERE %s)'
                 % (q(salias), sq, tq, q(talias), on_sql), on_args)
        total = 0
        clauses = []
        w = on_end
        while w >= 0 and w < len(toks):
            nw = find_top(toks, ('WHEN',), w + 1)
            clauses.append(toks[w:nw if nw > 0 else len(toks)])
            w = nw
        for cl in clauses:
            then = find_top(cl, ('THEN',))
            head = ' '.join(t.up for t in cl[1:then] if t.kind == 'id')
            cond = []
            a = find_top(cl[:then], ('AND',))
            if a > 0:
                cond = cl[a + 1:then]
            action = cl[then + 1:]
            csql, cargs = self.xl(cond) if cond else ('1', [])
            if head.startswith('MATCHED'):
                if action[0].up == 'UPDATE':
                    sets = []
                    args = []
                    for part in split_top(action[2:]):
                        eq = next(k for k, t in enumerate(part) if t.text == '=')
                        lhs = part[eq - 1].val
                        s, a2 = self.xl(part[eq + 1:])
                        sets.append('%s = %s' % (q(lhs), s))
                        args += a2
                    cur, _ = self.sql('UPDATE %s AS %s SET %s FROM %s WHERE (%s) AND (%s)' % (tq, q(talias), ', '.join(sets), sq, on_sql, csql),
                                      args + on_args + cargs)
                else:
                    cur, _ = self.sql('DELETE FROM %s AS %s WHERE EXISTS (SELECT 1 FROM %s WHERE (%s) AND (%s))' % (tq, q(talias), sq, on_sql, csql),
                                      on_args + cargs)
                total += max(cur.rowcount, 0)
            elif 'SOURCE' in head:
                cur, _ = self.sql('DELETE FROM %s AS %s WHERE NOT EXISTS (SELECT 1 FROM %s WHERE %s)' % (tq, q(talias), sq, on_sql), on_args)
                total += max(cur.rowcount, 0)
            else:
                close = match_paren(action, 1)
                cols = ', '.join(q(t.val) for t in action[2:close] if is_name(t))
                vals, vargs = self.xl(action[close + 3:match_paren(action, close + 2)])
                cur, _ = self.sql('INSERT INTO %s (%s) SELECT %s FROM %s WHERE %s.rowid IN (SELECT rid FROM temp.__merge_new) AND (%s)'
                                  % (tq, cols, vals, sq, q(salias), csql), vargs + cargs)
                total += max(cur.rowcount, 0)
        self.rowcount = total
        self.emit(Result('count', count=total, verb='MERGE'))

    # ------------------------------------------------------------ DDL
    def table_name(self, toks):
        k = 0
        while k + 2 < len(toks) and toks[k + 1].text == '.':
            k += 2
        return toks[k].val

    def name_end(self, toks, k):
        while k + 2 < len(toks) and toks[k + 1].text == '.':
            k += 2
        return k

    def create(self, toks):
        k = 1
        unique = False
        while toks[k].up in ('UNIQUE', 'CLUSTERED', 'NONCLUSTERED'):
            unique = unique or toks[k].up == 'UNIQUE'
            k += 1
        what = toks[k].up
        if what == 'TABLE':
            e = self.name_end(toks, k + 1)
            name = toks[e].val
            close = match_paren(toks, e + 1)
            self.create_table(name, split_top(toks[e + 2:close]))
        elif what == 'INDEX':
            iname = toks[k + 1].val
            e = self.name_end(toks, k + 3)
            table = toks[e].val
            close = match_paren(toks, e + 1)
            cols = ', '.join(self.xl(c)[0] for c in split_top(toks[e + 2:close]))
            self.sql('CREATE %sINDEX %s ON %s (%s)' % ('UNIQUE ' if unique else '', q(table + '.' + iname), q(table), cols))
        elif what == 'VIEW':
            e = self.name_end(toks, k + 1)
            a = find_top(toks, ('AS',), e + 1)
            text, args = self.xl(toks[a + 1:])
            if args:
                raise SqlError(102, 'A view cannot use variables.')
            self.sql('CREATE VIEW %s AS %s' % (q(toks[e].val), text))
        elif what in ('DATABASE', 'SCHEMA'):
            if what == 'DATABASE':
                path = self.db_path(toks[k + 1].val)
                if os.path.exists(path):
                    raise SqlError(1801, "Database '%s' already exists." % toks[k + 1].val)
                sqlite3.connect(path).close()
        else:
            raise SqlError(102, "CREATE %s is not supported by the stand-in." % what)
        self.emit(Result('count', count=None))

    def create_table(self, name, items):
        model = {'name': name, 'cols': [], 'pk': None, 'uniques': []}
        fks = []
        for it in items:
            if not it:
                continue
            cname = None
            if it[0].up == 'CONSTRAINT':
                cname, it = it[1].val, it[2:]
            if it[0].up in ('PRIMARY', 'UNIQUE', 'FOREIGN', 'CHECK'):
                self.table_constraint(model, cname, it, fks)
            else:
                model['cols'].append(self.column_def(it, model, fks))
        self.save_model(model, create=True)
        for fk in fks:
            self.add_fk(name, *fk)

    def column_def(self, it, model, fks=None):
        """A column definition; a table constraint written after it without a comma (T-SQL takes
        that) goes to the model as well."""
        col = {'name': it[0].val, 'type': '', 'null': True, 'default': None, 'identity': None}
        cname = None
        k = 1
        if k < len(it) and is_name(it[k]):
            ty = it[k].val.lower()
            k += 1
            if k < len(it) and it[k].text == '(':
                close = match_paren(it, k)
                ty += '(' + ','.join(t.text.lower() for t in it[k + 1:close] if t.text != ',') + ')'
                k = close + 1
            col['type'] = ty
        while k < len(it):
            t = it[k]
            if t.up == 'NOT' and k + 1 < len(it) and it[k + 1].up == 'NULL':
                col['null'] = False
                k += 2
                continue
            if t.up == 'NULL':
                col['null'] = True
            elif t.up == 'IDENTITY':
                col['identity'] = True
                if k + 1 < len(it) and it[k + 1].text == '(':
                    k = match_paren(it, k + 1)
            elif t.up == 'DEFAULT':
                e = k + 1
                if it[e].text == '(' or (e + 1 < len(it) and it[e + 1].text == '('):
                    e = match_paren(it, e if it[e].text == '(' else e + 1)
                col['default'] = self.xl(it[k + 1:e + 1])[0]
                k = e
            elif t.up == 'CONSTRAINT' and k + 1 < len(it):
                cname = it[k + 1].val
                k += 1
            elif t.up in ('PRIMARY', 'UNIQUE', 'FOREIGN') and any(x.text == '(' for x in it[k + 1:k + 4]) and (t.up != 'FOREIGN' or fks is not None):
                self.table_constraint(model, cname, it[k:], fks if fks is not None else [])
                break
            elif t.up == 'PRIMARY':
                model['pk'] = {'name': cname, 'cols': [col['name']]}
                col['null'] = False
                k += 1
            elif t.up == 'UNIQUE':
                model['uniques'].append([col['name']])
            elif t.up in ('CHECK', 'REFERENCES') and k + 1 < len(it):
                if t.up == 'REFERENCES':
                    k += 1
                while k + 1 < len(it) and it[k + 1].text == '(':
                    k = match_paren(it, k + 1)
            k += 1
        return col

    def table_constraint(self, model, cname, it, fks):
        first = it[0].up
        p = next(k for k, t in enumerate(it) if t.text == '(')
        close = match_paren(it, p)
        cols = [c[0].val + (' DESC' if len(c) > 1 and c[1].up == 'DESC' else '') for c in split_top(it[p + 1:close]) if c]
        if first == 'PRIMARY':
            model['pk'] = {'name': cname, 'cols': cols}
        elif first == 'UNIQUE':
            model['uniques'].append(cols)
        elif first == 'FOREIGN':
            r = find_top(it, ('REFERENCES',), close + 1)
            e = self.name_end(it, r + 1)
            rc = match_paren(it, e + 1)
            refcols = [c[0].val for c in split_top(it[e + 2:rc]) if c]
            ondel = 'CASCADE' if any(it[m].up == 'DELETE' and it[m + 1].up == 'CASCADE' for m in range(rc, len(it) - 1)) else ''
            fks.append((cname or 'FK_%s_%s' % (model['name'], it[e].val), [c.split(' ')[0] for c in cols], it[e].val, refcols, ondel))

    def load_model(self, name):
        row = self.conn.execute('SELECT model FROM __tds_tables WHERE name = ?', (name,)).fetchone()
        if row is None:
            raise SqlError(4902, "Cannot find the object \"%s\" because it does not exist or you do not have permissions." % name)
        return json.loads(row[0])

    def ddl(self, model, name=None):
        defs = []
        pk = model['pk']
        for c in model['cols']:
            ty = (c['type'] or 'nvarchar').replace('(max)', '(-1)')
            ty = 'varchar(-1)' if ty == 'text' else ty
            s = '%s %s' % (q(c['name']), ty)
            if ty.split('(')[0] in TEXT_TYPES or ty == 'uniqueidentifier':
                s += ' COLLATE NOCASE'
            if not c['null']:
                s += ' NOT NULL'
            if c.get('identity'):
                s += ' DEFAULT (tsql_identity(%s, %s))' % (lit(model['name']), lit(c['name']))
            elif c['default'] is not None:
                s += ' DEFAULT (%s)' % c['default']
            defs.append(s)
        if pk:
            defs.append('PRIMARY KEY (%s)' % ', '.join(q(c.split(' ')[0]) + (' DESC' if c.endswith(' DESC') else '') for c in pk['cols']))
        for u in model['uniques']:
            defs.append('UNIQUE (%s)' % ', '.join(q(c.split(' ')[0]) for c in u))
        return 'CREATE TABLE %s (%s)' % (q(name or model['name']), ', '.join(defs))

    def save_model(self, model, create=False):
        if create:
            self.sql(self.ddl(model))
        else:
            self.sql('SAVEPOINT tds_rebuild')
            try:
                self.rebuild(model)
            except SqlError:
                self.sql('ROLLBACK TO tds_rebuild')
                raise
            finally:
                self.sql('RELEASE tds_rebuild')
        self.sql('INSERT OR REPLACE INTO __tds_tables (name, model) VALUES (?, ?)', (model['name'], json.dumps(model)))

    def rebuild(self, model):
        name = model['name']
        old_cols = [r[1] for r in self.conn.execute('SELECT cid, name FROM pragma_table_info(?)', (name,)).fetchall()]
        indexes = [r[0] for r in self.conn.execute("SELECT sql FROM sqlite_master WHERE type = 'index' AND tbl_name = ? AND sql IS NOT NULL", (name,)).fetchall()]
        tmp = '__tds_rebuild'
        for (tname,) in self.conn.execute("SELECT name FROM sqlite_master WHERE type = 'trigger' AND name LIKE '__tds_cascade_%'").fetchall():
            self.sql('DROP TRIGGER %s' % q(tname))
        self.sql('DROP TABLE IF EXISTS %s' % q(tmp))
        self.sql(self.ddl(model, tmp))
        common = [c['name'] for c in model['cols'] if c['name'] in old_cols]
        cl = ', '.join(q(c) for c in common)
        self.sql('INSERT INTO %s (%s) SELECT %s FROM %s' % (q(tmp), cl, cl, q(name)))
        self.sql('DROP TABLE %s' % q(name))
        self.sql('ALTER TABLE %s RENAME TO %s' % (q(tmp), q(name)))
        for s in indexes:
            self.sql(s)
        self.make_triggers()

    def add_fk(self, table, name, cols, reftbl, refcols, ondelete):
        self.sql('INSERT INTO __tds_fk (name, tbl, cols, reftbl, refcols, ondelete) VALUES (?, ?, ?, ?, ?, ?)',
                 (name, table, json.dumps(cols), reftbl, json.dumps(refcols), ondelete))
        self.make_triggers()

    def make_triggers(self):
        for (tname,) in self.conn.execute("SELECT name FROM sqlite_master WHERE type = 'trigger' AND name LIKE '__tds_cascade_%'").fetchall():
            self.sql('DROP TRIGGER %s' % q(tname))
        for rowid, tbl, cols, reftbl, refcols in self.conn.execute("SELECT rowid, tbl, cols, reftbl, refcols FROM __tds_fk WHERE ondelete = 'CASCADE'").fetchall():
            cond = ' AND '.join('%s = OLD.%s' % (q(c), q(r)) for c, r in zip(json.loads(cols), json.loads(refcols)))
            if self.conn.execute('SELECT 1 FROM sqlite_master WHERE name = ?', (reftbl,)).fetchone():
                self.sql('CREATE TRIGGER %s AFTER DELETE ON %s BEGIN DELETE FROM %s WHERE %s; END'
                         % (q('__tds_cascade_%d' % rowid), q(reftbl), q(tbl), cond))

    def alter_table(self, toks):
        e = self.name_end(toks, 2)
        name = toks[e].val
        k = e + 1
        if toks[k].up in ('WITH', 'CHECK', 'NOCHECK') and toks[k + 1].up in ('CHECK', 'NOCHECK', 'CONSTRAINT', 'ADD'):
            k += 1 if toks[k].up != 'WITH' else 2
        if toks[k].up in ('CHECK', 'NOCHECK') and toks[k + 1].up == 'CONSTRAINT':
            return  # enabling a constraint changes nothing here
        model = self.load_model(name)
        op = toks[k].up
        if op == 'ADD':
            fks = []
            changed = False
            for it in split_top(toks[k + 1:]):
                cname = None
                if it and it[0].up == 'CONSTRAINT':
                    cname, it = it[1].val, it[2:]
                if not it:
                    continue
                if it[0].up == 'DEFAULT':
                    f = find_top(it, ('FOR',))
                    col = next(c for c in model['cols'] if c['name'].lower() == it[f + 1].val.lower())
                    col['default'] = self.xl(it[1:f])[0]
                    changed = True
                elif it[0].up in ('PRIMARY', 'UNIQUE', 'FOREIGN', 'CHECK'):
                    self.table_constraint(model, cname, it, fks)
                    changed = changed or it[0].up in ('PRIMARY', 'UNIQUE')
                else:
                    col = self.column_def(it, model, fks)
                    if any(c['name'].lower() == col['name'].lower() for c in model['cols']):
                        raise SqlError(2705, 'Column names in each table must be unique. Column name \'%s\' in table \'%s\' is specified more than once.' % (col['name'], name))
                    model['cols'].append(col)
                    if col['null'] and not col.get('identity') and not changed:
                        tmp = dict(model, cols=[col])
                        self.sql('ALTER TABLE %s ADD COLUMN %s' % (q(name), self.ddl(tmp).split('(', 1)[1].rsplit(')', 1)[0].split(', PRIMARY KEY')[0].split(', UNIQUE')[0]))
                        self.sql('INSERT OR REPLACE INTO __tds_tables (name, model) VALUES (?, ?)', (name, json.dumps(model)))
                    else:
                        changed = True
            if changed:
                self.save_model(model)
            for fk in fks:
                self.add_fk(name, *fk)
        elif op == 'ALTER':
            col = self.column_def(toks[k + 2:], model)
            for c in model['cols']:
                if c['name'].lower() == col['name'].lower():
                    c['type'], c['null'] = col['type'], col['null']
            self.save_model(model)
        elif op == 'DROP':
            if toks[k + 1].up == 'CONSTRAINT':
                cname = toks[k + 2].val
                self.sql('DELETE FROM __tds_fk WHERE name = ? AND tbl = ?', (cname, name))
                if model['pk'] and (model['pk'].get('name') or '').lower() == cname.lower():
                    model['pk'] = None
                for c in model['cols']:
                    if cname.lower().startswith('df_') and c['default'] is not None and cname.lower().endswith('_' + c['name'].lower()):
                        c['default'] = None
                self.save_model(model)
                self.make_triggers()
            else:
                drop = {t.val.lower() for t in toks[k + 2:] if is_name(t)}
                model['cols'] = [c for c in model['cols'] if c['name'].lower() not in drop]
                self.save_model(model)
        else:
            raise SqlError(102, "ALTER TABLE %s is not supported by the stand-in." % op)
        self.emit(Result('count', count=None))

    def drop(self, toks):
        what = toks[1].up
        k = 2
        if_exists = toks[k].up == 'IF'
        if if_exists:
            k += 2
        if what == 'TABLE':
            for part in split_top(toks[k:]):
                name = self.table_name(part)
                if not self.conn.execute("SELECT 1 FROM sqlite_master WHERE type='table' AND name = ? COLLATE NOCASE", (name,)).fetchone():
                    if if_exists:
                        continue
                    raise SqlError(3701, "Cannot drop the table '%s', because it does not exist or you do not have permission." % name)
                self.sql('DROP TABLE %s' % q(name))
                self.sql('DELETE FROM __tds_tables WHERE name = ?', (name,))
                self.sql('DELETE FROM __tds_fk WHERE tbl = ? OR reftbl = ?', (name, name))
            self.make_triggers()
        elif what == 'INDEX':
            iname = toks[k].val
            table = self.table_name(toks[k + 2:])
            self.sql('DROP INDEX %s%s' % ('IF EXISTS ' if if_exists else '', q(table + '.' + iname)))
        elif what == 'VIEW':
            self.sql('DROP VIEW %s%s' % ('IF EXISTS ' if if_exists else '', q(self.table_name(toks[k:]))))
        elif what == 'DATABASE':
            path = self.db_path(toks[k].val)
            if os.path.exists(path):
                os.remove(path)
        else:
            raise SqlError(102, 'DROP %s is not supported by the stand-in.' % what)
        self.emit(Result('count', count=None))

    # ------------------------------------------------------------ expression rewriting
    def xl(self, toks):
        """T-SQL tokens -> (SQLite text, positional arguments)."""
        out, args = [], []
        limits = {}
        depth = 0
        i, n = 0, len(toks)
        while i < n:
            t = toks[i]
            nx = toks[i + 1] if i + 1 < n else None
            if t.text == '(':
                depth += 1
                if nx is not None and nx.up in HINTS and (i == 0 or toks[i - 1].up != 'INDEX'):
                    close = match_paren(toks, i)
                    if all(x.up in HINTS or x.text in (',', '=') or x.kind in ('num', 'br') for x in toks[i + 1:close]) and out and out[-1].upper() != 'IN':
                        i = close + 1
                        depth -= 1
                        continue
                out.append('(')
            elif t.text == ')':
                if depth in limits:
                    out.append('LIMIT ' + limits.pop(depth))
                depth -= 1
                out.append(')')
            elif t.kind == 'str':
                out.append(lit(t.val))
            elif t.kind == 'hex':
                h = t.text[2:]
                out.append("X'%s'" % (('0' if len(h) % 2 else '') + h))
            elif t.kind == 'var':
                name = t.text[1:].lower()
                if name not in self.vars:
                    raise SqlError(137, 'Must declare the scalar variable "%s".' % t.text)
                v = self.vars[name]
                if v is MISSING:
                    raise SqlError(8178, "The parameterized query expects the parameter '%s', which was not supplied." % t.text)
                out.append('?')
                args.append(py_to_sqlite(v))
            elif t.kind == 'gvar':
                g = t.up if t.kind == 'id' else t.text.upper()
                out.append({'@@ROWCOUNT': str(self.rowcount), '@@TRANCOUNT': str(self.tx_depth), '@@IDENTITY': 'last_insert_rowid()',
                            '@@ERROR': '0', '@@SPID': '52', '@@VERSION': lit('Microsoft SQL Server 2022 (stand-in on SQLite)'),
                            '@@SERVERNAME': lit('TDSSTANDIN')}.get(g, 'NULL'))
            elif t.kind == 'id' and t.up == 'TOP' and i > 0 and toks[i - 1].up in ('SELECT', 'DISTINCT'):
                if nx.text == '(':
                    close = match_paren(toks, i + 1)
                    limits[depth] = str(int(self.value(toks[i + 2:close])))
                    i = close + 1
                else:
                    limits[depth] = str(int(nx.text))
                    i += 2
                if i < n and toks[i].up == 'PERCENT':
                    i += 1
                continue
            elif t.kind == 'id' and nx is not None and nx.text == '(' and t.up not in ('IN', 'AS', 'EXISTS', 'VALUES', 'AND', 'OR', 'NOT', 'ON', 'KEY', 'INTO', 'TABLE', 'OVER', 'WHERE', 'SELECT', 'FROM', 'JOIN'):
                close = match_paren(toks, i + 1)
                s, a = self.function(t, toks[i + 2:close])
                if s is not None:
                    out.append(s)
                    args += a
                    i = close + 1
                    continue
                out.append(t.text)
            elif is_name(t):
                k = i
                parts = [t]
                while k + 2 < n and toks[k + 1].text == '.' and (is_name(toks[k + 2]) or toks[k + 2].text == '*' or toks[k + 2].text == '.'):
                    if toks[k + 2].text == '.':
                        k += 1
                        continue
                    parts.append(toks[k + 2])
                    k += 2
                i = k + 1
                out.append(self.name_chain(parts))
                continue
            elif t.kind == 'op' and t.text == '+' and out and (out[-1].startswith("'") or (nx is not None and nx.kind == 'str')):
                out.append('||')
            elif t.kind == 'op' and t.text == ';':
                pass
            else:
                out.append(t.text)
            i += 1
        if 0 in limits:
            out.append('LIMIT ' + limits.pop(0))
        text = ' '.join(out)
        return text, args

    def name_chain(self, parts):
        if parts[-1].text == '*':
            return '.'.join([self.name_chain(parts[:-1]), '*']) if len(parts) > 1 else '*'
        first = parts[0].val.lower()
        if len(parts) >= 2 and parts[-2].val.lower() in ('sys', 'information_schema'):
            return q(parts[-2].val.lower() + '_' + parts[-1].val.lower())
        if len(parts) >= 2 and parts[-2].val.lower() == 'dbo':
            parts = parts[-1:]
        elif len(parts) == 3 and first not in ('dbo',):
            parts = parts[-2:]
        if len(parts) == 1 and parts[0].kind == 'id':
            t = parts[0]
            if t.up == 'CURRENT_TIMESTAMP':
                return "strftime('%Y-%m-%d %H:%M:%f0000','now','localtime')"
            return t.text
        return '.'.join(q(p.val) if p.kind != 'id' or p.val.startswith('#') else p.text for p in parts)

    def function(self, t, inner):
        u = t.up
        argt = split_top(inner) if inner else []
        if u in ('GETUTCDATE', 'SYSUTCDATETIME'):
            return "strftime('%Y-%m-%d %H:%M:%f0000','now')", []
        if u in ('GETDATE', 'SYSDATETIME'):
            return "strftime('%Y-%m-%d %H:%M:%f0000','now','localtime')", []
        if u == 'NEWID':
            return 'tsql_newid()', []
        if u == 'HAS_PERMS_BY_NAME':
            return '1', []
        if u in ('SCOPE_IDENTITY', 'IDENT_CURRENT'):
            return ('NULL' if self.identity is None else str(self.identity)), []
        if u == 'DB_NAME':
            return lit(self.db_name), []
        if u in ('DATEADD', 'DATEDIFF', 'DATEDIFF_BIG', 'DATEPART'):
            rest = [self.xl(a) for a in argt[1:]]
            fn = {'DATEDIFF_BIG': 'datediff'}.get(u, u.lower())
            return 'tsql_%s(%s)' % (fn, ', '.join([lit(argt[0][0].val)] + [r[0] for r in rest])), sum((r[1] for r in rest), [])
        if u in ('YEAR', 'MONTH', 'DAY'):
            s, a = self.xl(inner)
            return 'tsql_datepart(%s, %s)' % (lit(u.lower()), s), a
        if u in ('CAST', 'TRY_CAST', 'CONVERT', 'TRY_CONVERT'):
            if u.endswith('CAST'):
                a = find_top(inner, ('AS',))
                expr, ty = inner[:a], inner[a + 1:]
            else:
                ty, expr = argt[0], argt[1]
            s, args = self.xl(expr)
            base = ty[0].val.lower()
            if base in ('datetime', 'datetime2', 'smalldatetime', 'datetimeoffset', 'date'):
                return 'tsql_cast_dt(%s, %s)' % (s, lit(base)), args
            if base == 'uniqueidentifier':
                return 'upper(%s)' % s, args
            aff = 'INTEGER' if base in ('int', 'bigint', 'smallint', 'tinyint', 'bit') else 'REAL' if base in ('float', 'real', 'decimal', 'numeric', 'money') else 'BLOB' if 'binary' in base else 'TEXT'
            return 'CAST(%s AS %s)' % (s, aff), args
        if u == 'OBJECT_ID':
            s, a = self.xl(argt[0])
            types = "('table','view')"
            if len(argt) > 1:
                kind = self.value(argt[1])
                types = {'U': "('table')", 'V': "('view')"}.get(str(kind).strip().upper(), "('none')")
            return ("(SELECT m.rowid FROM main.sqlite_master m WHERE m.type IN %s AND m.name = tsql_objname(%s) COLLATE NOCASE)" % (types, s)), a
        if u == 'COL_LENGTH':
            s1, a1 = self.xl(argt[0])
            s2, a2 = self.xl(argt[1])
            return "(SELECT CASE WHEN instr(c.type,'(-1)') THEN -1 ELSE 1 END FROM pragma_table_info(tsql_objname(%s)) c WHERE c.name = %s COLLATE NOCASE)" % (s1, s2), a1 + a2
        if u == 'DB_ID':
            if not argt:
                return '1', []
            s, a = self.xl(argt[0])
            return 'tsql_db_id(%s)' % s, a
        ren = {'ISNULL': 'IFNULL', 'LEN': 'tsql_len', 'SUBSTRING': 'substr', 'CHARINDEX': 'tsql_charindex', 'CONCAT': 'tsql_concat',
               'COUNT_BIG': 'COUNT', 'FLOOR': 'tsql_floor', 'CEILING': 'tsql_ceiling', 'STRING_AGG': 'group_concat',
               'DATALENGTH': 'length', 'NEWSEQUENTIALID': 'tsql_newid'}
        if u in ren or u in ('LEFT', 'RIGHT'):
            parts = [self.xl(a) for a in argt]
            args = sum((p[1] for p in parts), [])
            texts = [p[0] for p in parts]
            if u == 'LEFT':
                return 'substr(%s, 1, %s)' % (texts[0], texts[1]), args
            if u == 'RIGHT':
                return 'substr(%s, -(%s))' % (texts[0], texts[1]), args
            return '%s(%s)' % (ren[u], ', '.join(texts)), args
        return None, []


class SqlErrorWithResults(SqlError):
    """A statement failed: the results of the statements before it still go to the client."""

    @staticmethod
    def wrap(e, results):
        w = SqlErrorWithResults(e.number, e.message, e.severity, e.tx_change)
        w.results = results
        return w
