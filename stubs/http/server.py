#!/usr/bin/env python3
# Stand-in for this project's tests and start: ONE small HTTP server on 127.0.0.1 that answers only
# the endpoints the project's code calls (Microsoft identity logon + Graph, Citrix Cloud token +
# CVAD manage + Monitor OData, Matrix42 web services, Nexthink NXQL, the client agent API).
# Every answer is computed from stubs/http/data.json and the request (filters, paging, state kept
# in memory); issued tokens are checked on later calls (401 when missing or expired).
# Usage: python3 stubs/http/server.py PORT [DATA_FILE]      (Python 3.11 standard library only)
import base64, copy, csv, io, json, os, re, secrets, sys, threading, time, uuid
from datetime import datetime, timezone, timedelta
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qsl, urlencode, quote, unquote
import socket, ssl, subprocess, tempfile

LOCK = threading.RLock()
DATA = {}
TOKENS = {}          # token -> {"realm", "expires", ...}


def now():
    return datetime.now(timezone.utc)


def iso(dt):
    return dt.strftime("%Y-%m-%dT%H:%M:%SZ")


def parse_dt(s):
    if isinstance(s, datetime):
        return s
    if not isinstance(s, str) or not re.match(r"^\d{4}-\d\d-\d\d([T @ ]\d\d:\d\d(:\d\d(\.\d+)?)?)?(Z|[+-]\d\d:?\d\d)?$", s):
        return None
    t = s.replace("@", "T").replace(" ", "T").replace("Z", "+00:00")
    t = re.sub(r"(\.\d{6})\d+", r"\1", t)
    try:
        d = datetime.fromisoformat(t)
    except ValueError:
        return None
    return d if d.tzinfo else d.replace(tzinfo=timezone.utc)


# ---------------------------------------------------------------- tokens
def issue_token(realm, **extra):
    lifetime = int(DATA.get("settings", {}).get("tokenLifetimeSeconds", 3600))
    tok = secrets.token_urlsafe(24)
    with LOCK:
        TOKENS[tok] = dict(extra, realm=realm, expires=time.time() + lifetime)
    return tok, lifetime


def check_token(tok, realm):
    with LOCK:
        info = TOKENS.get(tok)
        if not info or info["realm"] != realm:
            return None
        if info["expires"] < time.time():
            del TOKENS[tok]
            return None
        return info


class HttpError(Exception):
    def __init__(self, status, body=None):
        super().__init__(status)
        self.status, self.body = status, body


# ---------------------------------------------------------------- OData ($filter, $select, $expand, $orderby, paging)
TOKEN_RE = re.compile(r"\s*(?:('(?:[^']|'')*')|([(),])|([^\s(),']+))")
CMP = {"eq", "ne", "gt", "ge", "lt", "le"}


def tokenize(s):
    out, pos = [], 0
    s = s.strip()
    while pos < len(s):
        m = TOKEN_RE.match(s, pos)
        if not m or m.end() == pos:
            raise HttpError(400, {"error": {"code": "BadRequest", "message": "Invalid filter near: " + s[pos:]}})
        pos = m.end()
        if m.group(1) is not None:
            out.append(("str", m.group(1)[1:-1].replace("''", "'")))
        elif m.group(2):
            out.append(("p", m.group(2)))
        else:
            out.append(("w", m.group(3)))
    return out


def literal(tok):
    kind, v = tok
    if kind == "str":
        return v
    lv = v.lower()
    if lv == "null":
        return None
    if lv in ("true", "false"):
        return lv == "true"
    if re.match(r"^-?\d+$", v):
        return int(v)
    if re.match(r"^-?\d+\.\d+$", v):
        return float(v)
    if re.match(r"^[0-9a-fA-F]{8}-([0-9a-fA-F]{4}-){3}[0-9a-fA-F]{12}$", v):
        return v
    d = parse_dt(v)
    if d:
        return d
    return ("path", v)


def get_path(rec, path):
    cur = rec
    for p in path.split("/"):
        if isinstance(cur, dict):
            key = p if p in cur else next((k for k in cur if k.lower() == p.lower()), None)
            cur = cur.get(key) if key else None
        else:
            return None
    return cur


def norm(a, b):
    if isinstance(a, datetime) or isinstance(b, datetime):
        return parse_dt(a) if not isinstance(a, datetime) else a, parse_dt(b) if not isinstance(b, datetime) else b
    if isinstance(a, str) and isinstance(b, str):
        da, db = parse_dt(a), parse_dt(b)
        return (da, db) if da and db else (a.lower(), b.lower())
    if isinstance(a, bool) or isinstance(b, bool):
        return a, b
    if isinstance(a, (int, float)) and isinstance(b, str):
        try:
            return a, float(b)
        except ValueError:
            return str(a), b
    if isinstance(b, (int, float)) and isinstance(a, str):
        try:
            return float(a), b
        except ValueError:
            return a, str(b)
    return a, b


def compare(op, a, b):
    a, b = norm(a, b)
    if op == "eq":
        return a == b
    if op == "ne":
        return a != b
    if a is None or b is None:
        return False
    try:
        return {"gt": a > b, "ge": a >= b, "lt": a < b, "le": a <= b}[op]
    except TypeError:
        return False


class FilterParser:
    def __init__(self, text):
        self.t, self.i = tokenize(text), 0

    def peek(self, k=0):
        return self.t[self.i + k] if self.i + k < len(self.t) else (None, None)

    def take(self):
        tok = self.peek()
        self.i += 1
        return tok

    def expect(self, v):
        tok = self.take()
        if tok[1] != v:
            raise HttpError(400, {"error": {"code": "BadRequest", "message": f"Invalid filter: expected '{v}'"}})

    def parse(self):
        f = self.or_()
        if self.i != len(self.t):
            raise HttpError(400, {"error": {"code": "BadRequest", "message": "Invalid filter: unexpected " + str(self.peek()[1])}})
        return f

    def or_(self):
        parts = [self.and_()]
        while self.peek()[0] == "w" and self.peek()[1].lower() == "or":
            self.take()
            parts.append(self.and_())
        return parts[0] if len(parts) == 1 else (lambda r, ps=parts: any(p(r) for p in ps))

    def and_(self):
        parts = [self.unary()]
        while self.peek()[0] == "w" and self.peek()[1].lower() == "and":
            self.take()
            parts.append(self.unary())
        return parts[0] if len(parts) == 1 else (lambda r, ps=parts: all(p(r) for p in ps))

    def unary(self):
        if self.peek()[0] == "w" and self.peek()[1].lower() == "not":
            self.take()
            inner = self.unary()
            return lambda r: not inner(r)
        if self.peek()[1] == "(":
            self.take()
            inner = self.or_()
            self.expect(")")
            return inner
        left = self.operand()
        if getattr(left, "is_func", False) and (self.peek()[1] or "").lower() not in CMP:
            return lambda r: bool(left(r))
        op = self.take()
        opw = (op[1] or "").lower()
        if opw == "in":
            self.expect("(")
            vals = []
            while self.peek()[1] != ")":
                vals.append(literal(self.take()))
                if self.peek()[1] == ",":
                    self.take()
            self.take()
            return lambda r: any(compare("eq", left(r), v) for v in vals)
        if opw not in CMP:
            raise HttpError(400, {"error": {"code": "BadRequest", "message": "Invalid filter operator " + str(op[1])}})
        right = self.operand()
        return lambda r: compare(opw, left(r), right(r))

    def operand(self):
        tok = self.take()
        if tok[0] == "w" and self.peek()[1] == "(" and tok[1].lower() in ("startswith", "endswith", "contains", "tolower", "toupper"):
            self.take()
            args = [self.operand()]
            while self.peek()[1] == ",":
                self.take()
                args.append(self.operand())
            self.expect(")")
            fn = tok[1].lower()

            def call(r):
                vals = [a(r) for a in args]
                if fn in ("tolower", "toupper"):
                    return None if vals[0] is None else (str(vals[0]).lower() if fn == "tolower" else str(vals[0]).upper())
                if vals[0] is None:
                    return False
                x, y = str(vals[0]).lower(), str(vals[1]).lower()
                return x.startswith(y) if fn == "startswith" else x.endswith(y) if fn == "endswith" else y in x
            call.is_func = fn in ("startswith", "endswith", "contains")
            return call
        v = literal(tok)
        if isinstance(v, tuple) and v[0] == "path":
            return lambda r, p=v[1]: get_path(r, p)
        return lambda r, c=v: c


def split_top(s, sep):
    parts, depth, cur = [], 0, ""
    for ch in s:
        if ch == "(":
            depth += 1
        elif ch == ")":
            depth -= 1
        if ch == sep and depth == 0:
            parts.append(cur)
            cur = ""
        else:
            cur += ch
    if cur.strip():
        parts.append(cur)
    return [p.strip() for p in parts if p.strip()]


def parse_expand(s):
    """'Machine($select=Id;$expand=X),User' -> {"Machine": {"$select": "Id", "$expand": "X"}, "User": {}}"""
    out = {}
    for item in split_top(s or "", ","):
        m = re.match(r"^([^()]+)(?:\((.*)\))?$", item, re.S)
        if not m:
            raise HttpError(400, {"error": {"code": "BadRequest", "message": "Invalid $expand " + item}})
        opts = {}
        for o in split_top(m.group(2) or "", ";"):
            k, _, v = o.partition("=")
            opts[k.strip()] = v.strip()
        out.setdefault(m.group(1).strip(), {}).update(opts)
    return out


def shape(rec, opts, relations, store, hidden=()):
    """Applies $expand and $select to one record (a copy)."""
    sel = [c.strip() for c in opts.get("$select", "").split(",") if c.strip()]
    exp = parse_expand(opts.get("$expand"))
    if sel:
        out = {}
        for c in sel:
            key = next((k for k in rec if k.lower() == c.lower()), None)
            if key is not None:
                out[key] = copy.deepcopy(rec[key])
    else:
        out = {k: copy.deepcopy(v) for k, v in rec.items() if k not in hidden}
    for nav, nopts in exp.items():
        rel = next((v for k, v in relations.get("@set", {}).items() if k.lower() == nav.lower()), None)
        if rel is None:
            raise HttpError(400, {"error": {"code": "BadRequest", "message": "Could not find a property named '%s'" % nav}})
        target, local, remote, many = rel["set"], rel["local"], rel["remote"], rel.get("many", False)
        sub_rel = dict(relations, **{"@set": relations.get("@all", {}).get(target, {})})
        hits = [r for r in store.get(target, []) if compare("eq", r.get(remote), rec.get(local)) and rec.get(local) is not None]
        if "$filter" in nopts:
            f = FilterParser(nopts["$filter"]).parse()
            hits = [h for h in hits if f(h)]
        shaped = [shape(h, nopts, sub_rel, store) for h in hits]
        out[nav] = shaped if many else (shaped[0] if shaped else None)
    return out


def odata_query(records, q, relations, store, hidden=()):
    """Filters/sorts records; returns the shaped list (before paging)."""
    res = list(records)
    if q.get("$filter"):
        f = FilterParser(q["$filter"]).parse()
        res = [r for r in res if f(r)]
    for part in reversed(split_top(q.get("$orderby", ""), ",")):
        field, _, direction = part.partition(" ")
        res.sort(key=lambda r, fl=field: (get_path(r, fl) is None, str(get_path(r, fl))), reverse=direction.strip().lower() == "desc")
    return [shape(r, q, relations, store, hidden) for r in res]


def parse_query(raw):
    return dict(parse_qsl(raw, keep_blank_values=True))


def page_url(base, q, key, value):
    q2 = dict(q)
    q2[key] = str(value)
    return base + "?" + urlencode(q2, quote_via=quote, safe="$,'()=")


# ---------------------------------------------------------------- Microsoft identity + Graph
GRAPH_SETS = {"users": "users", "devices": "devices", "applications": "applications",
              "deviceManagement/managedDevices": "managedDevices",
              "informationProtection/bitlocker/recoveryKeys": "bitlockerRecoveryKeys",
              "directory/deviceLocalCredentials": "deviceLocalCredentials"}
# properties Graph only returns when $select names them
GRAPH_HIDDEN = {"bitlockerRecoveryKeys": ("key",), "deviceLocalCredentials": ("credentials",)}


def graph_token(h, tenant, form):
    g = DATA["graph"]
    t = g["tenants"].get(tenant) or next((v for k, v in g["tenants"].items() if v.get("domain") == tenant), None)
    if t is None:
        raise HttpError(400, {"error": "invalid_request", "error_description": "AADSTS90002: Tenant '%s' not found." % tenant})
    if form.get("grant_type") != "client_credentials":
        raise HttpError(400, {"error": "unsupported_grant_type"})
    app = next((a for a in t["apps"] if a["clientId"] == form.get("client_id")), None)
    if app is None:
        raise HttpError(400, {"error": "unauthorized_client", "error_description": "AADSTS700016: Application not found."})
    if app["secret"] != form.get("client_secret"):
        raise HttpError(401, {"error": "invalid_client", "error_description": "AADSTS7000215: Invalid client secret provided."})
    tok, life = issue_token("graph", tenant=tenant, app=app["clientId"])
    return 200, {"token_type": "Bearer", "expires_in": life, "ext_expires_in": life, "access_token": tok}


def graph_find(setname, key):
    for r in DATA["graph"]["data"].get(setname, []):
        if str(r.get("id", "")).lower() == key.lower() or str(r.get("userPrincipalName", "")).lower() == key.lower() \
                or (setname == "deviceLocalCredentials" and str(r.get("deviceId", "")).lower() == key.lower()):
            return r
    return None


def graph_list(h, version, path, records, q, setname):
    items = odata_query(records, q, {}, {}, GRAPH_HIDDEN.get(setname, ()))
    top = int(q.get("$top", DATA["graph"].get("defaultPageSize", 100)))
    top = max(1, min(top, int(DATA["graph"].get("maxPageSize", 999))))
    skip = int(q.get("$skiptoken", 0) or 0)
    body = {"@odata.context": "%s/%s/$metadata#%s" % (h.base_url(), version, setname)}
    if q.get("$count", "").lower() == "true":
        body["@odata.count"] = len(items)
    body["value"] = items[skip:skip + top]
    if skip + top < len(items):
        body["@odata.nextLink"] = page_url("%s/%s/%s" % (h.base_url(), version, path), q, "$skiptoken", skip + top)
    return 200, body


def graph_request(h, method, version, path, q, body):
    auth = h.headers.get("Authorization", "")
    if not auth.startswith("Bearer ") or not check_token(auth[7:], "graph"):
        raise HttpError(401, {"error": {"code": "InvalidAuthenticationToken", "message": "Access token is empty or has expired."}})
    data = DATA["graph"]["data"]
    path = path.strip("/")
    segs = path.split("/")
    with LOCK:
        for prefix, setname in sorted(GRAPH_SETS.items(), key=lambda kv: -len(kv[0])):
            if path == prefix and method == "GET":
                return graph_list(h, version, path, data.get(setname, []), q, setname)
            if path.startswith(prefix + "/"):
                rest = path[len(prefix) + 1:].split("/")
                rec = graph_find(setname, rest[0])
                if rec is None:
                    raise HttpError(404, {"error": {"code": "Request_ResourceNotFound", "message": "Resource '%s' does not exist." % rest[0]}})
                if len(rest) == 1 and method == "GET":
                    return 200, shape(rec, q, {}, {}, GRAPH_HIDDEN.get(setname, ()))
                return graph_sub(h, method, version, path, setname, rec, rest[1:], q, body)
        if path == "me":
            raise HttpError(400, {"error": {"code": "BadRequest", "message": "/me request is only valid with delegated authentication flow."}})
    raise HttpError(404, {"error": {"code": "BadRequest", "message": "Resource not found for the segment '%s'." % segs[0]}})


def graph_sub(h, method, version, path, setname, rec, rest, q, body):
    data = DATA["graph"]["data"]
    if setname == "users" and rest == ["managedDevices"] and method == "GET":
        mine = [d for d in data.get("managedDevices", []) if str(d.get("userId", "")).lower() == rec["id"].lower()]
        return graph_list(h, version, path, mine, q, "managedDevices")
    if setname == "users" and rest == ["authentication", "temporaryAccessPassMethods"]:
        taps = rec.setdefault("temporaryAccessPassMethods", [])
        if method == "GET":
            return graph_list(h, version, path, taps, q, "temporaryAccessPassMethods")
        if method == "POST":
            body = body or {}
            taps.clear()  # one pass per user: a new one replaces the old
            start = now()
            tap = {"id": str(uuid.uuid4()), "temporaryAccessPass": secrets.token_urlsafe(6)[:8],
                   "createdDateTime": iso(start), "startDateTime": iso(start),
                   "lifetimeInMinutes": int(body.get("lifetimeInMinutes", 60)),
                   "isUsableOnce": bool(body.get("isUsableOnce", False)), "isUsable": True, "methodUsabilityReason": "EnabledByPolicy"}
            taps.append({k: v for k, v in tap.items() if k != "temporaryAccessPass"})
            return 201, tap
    if setname == "managedDevices" and rest == ["syncDevice"] and method == "POST":
        rec["lastSyncDateTime"] = iso(now())
        return 204, None
    if setname == "managedDevices" and rest == ["detectedApps"] and method == "GET":
        return graph_list(h, version, path, rec.get("detectedApps", []), q, "detectedApps")
    if len(rest) == 1 and method == "GET":
        key = next((k for k in rec if k.lower() == rest[0].lower()), None)
        if key is not None and isinstance(rec[key], dict):
            return 200, shape(rec[key], q, {}, {})
        if key is not None and isinstance(rec[key], list):
            return graph_list(h, version, path, rec[key], q, key)
    raise HttpError(400, {"error": {"code": "BadRequest", "message": "Resource not found for the segment '%s'." % "/".join(rest)}})


# ---------------------------------------------------------------- Citrix Cloud token, CVAD manage, Monitor OData
def citrix_token(h, customer, form):
    c = DATA["citrix"]
    cust = c["customers"].get(customer)
    if cust is None:
        raise HttpError(400, {"error": "invalid_request", "error_description": "unknown customer"})
    cl = next((x for x in cust["clients"] if x["clientId"] == form.get("client_id")), None)
    if cl is None or cl["secret"] != form.get("client_secret"):
        raise HttpError(401, {"error": "invalid_client"})
    tok, life = issue_token("citrix", customer=customer)
    return 200, {"token_type": "bearer", "access_token": tok, "expires_in": str(life)}


def citrix_auth(h):
    m = re.match(r"^CwsAuth\s+Bearer=(.+)$", h.headers.get("Authorization", ""))
    info = check_token(m.group(1), "citrix") if m else None
    if not info:
        raise HttpError(401, {"Error": "Unauthorized", "Message": "Missing or expired bearer token"})
    if h.headers.get("Citrix-CustomerId") != info["customer"]:
        raise HttpError(403, {"Error": "Forbidden", "Message": "Customer id does not match the token"})
    return info["customer"]


def citrix_site(customer, h, required=True):
    sid = (h.headers.get("Citrix-InstanceId") or "").lower()
    site = DATA["citrix"]["customers"][customer]["sites"].get(sid)
    if site is None and required:
        raise HttpError(400, {"Error": "BadRequest", "Message": "Citrix-InstanceId '%s' is not a site of this customer" % sid})
    return site


SESSION_STATE = {0: "Unknown", 1: "Connected", 2: "Disconnected", 3: "Terminated", 4: "PreparingSession",
                 5: "Active", 6: "Reconnecting", 7: "NonBrokeredSession", 8: "Other", 9: "Pending"}


def manage_session(s):
    return {"Id": str(s["SessionKey"]), "Uid": s.get("Uid"), "State": SESSION_STATE.get(s.get("ConnectionState"), "Unknown"),
            "StartTime": s.get("StartDate"), "UserId": s.get("UserId"), "MachineId": s.get("MachineId"),
            "Hidden": s.get("Hidden", False)}


def fields_of(obj, q):
    f = [x.strip() for x in q.get("fields", "").split(",") if x.strip()]
    return {k: v for k, v in obj.items() if not f or k in f}


def citrix_manage(h, method, rest, q, body):
    customer = citrix_auth(h)
    cust = DATA["citrix"]["customers"][customer]
    with LOCK:
        if rest == ["Me"] and method == "GET":
            return 200, {"UserId": cust.get("clientUser", "api-client"), "DisplayName": cust.get("name"),
                         "Customers": [{"Id": customer, "Name": cust.get("name"),
                                        "Sites": [{"Id": k, "Name": v["name"]} for k, v in cust["sites"].items()]}]}
        site = citrix_site(customer, h)
        mon = site["monitor"]
        if rest == ["Machines"] and method == "GET":
            items = [fields_of({"Id": m.get("Id"), "Name": m.get("Name"), "DnsName": m.get("DnsName"), "Sid": m.get("Sid")}, q)
                     for m in mon.get("Machines", []) if m.get("Name")]
            return 200, {"Items": items, "TotalCount": len(items)}
        if rest == ["Sessions"] and method == "GET":
            items = [fields_of(manage_session(s), q) for s in mon.get("Sessions", []) if s.get("EndDate") is None]
            return 200, {"Items": items, "TotalCount": len(items)}
        if len(rest) == 3 and rest[0] == "Sessions" and method == "POST":
            s = next((x for x in mon.get("Sessions", []) if str(x["SessionKey"]).lower() == rest[1].lower() and x.get("EndDate") is None), None)
            if s is None:
                raise HttpError(404, {"Error": "NotFound", "Message": "Session not found"})
            if rest[2] == "$logoff":
                s["ConnectionState"], s["EndDate"] = 3, iso(now())
            elif rest[2] == "$hide":
                s["Hidden"] = True
            elif rest[2] == "$sendMessage":
                if not body or not body.get("Text"):
                    raise HttpError(400, {"Error": "BadRequest", "Message": "Text is required"})
                s.setdefault("Messages", []).append({"Title": body.get("Title"), "Text": body["Text"], "Style": body.get("Style"), "Sent": iso(now())})
            else:
                raise HttpError(404, {"Error": "NotFound"})
            return 200, manage_session(s)
    raise HttpError(404, {"Error": "NotFound", "Message": "/".join(rest)})


def citrix_monitor(h, prefix, entity, q):
    customer = citrix_auth(h)
    with LOCK:
        site = citrix_site(customer, h)
        mon = site["monitor"]
        eset = next((k for k in mon if k.lower() == entity.strip("/").lower()), None)
        if eset is None:
            raise HttpError(404, {"error": {"code": "", "message": "No HTTP resource was found that matches the request URI."}})
        rels = DATA["citrix"]["relations"]
        items = odata_query(mon[eset], q, {"@set": rels.get(eset, {}), "@all": rels}, mon)
    skip = int(q.get("$skip", 0) or 0)
    top = int(q["$top"]) if q.get("$top") else None
    cap = int(DATA["citrix"].get("maxPageSize", 1000))
    end = len(items) if top is None else min(len(items), skip + top)
    body = {"@odata.context": "%s%s$metadata#%s" % (h.base_url(), prefix, eset), "value": items[skip:min(end, skip + cap)]}
    if skip + cap < end:
        q2 = dict(q)
        if top is not None:
            q2["$top"] = str(end - skip - cap)
        body["@odata.nextLink"] = page_url("%s%s%s" % (h.base_url(), prefix, entity), q2, "$skip", skip + cap)
    return 200, body


# ---------------------------------------------------------------- Nexthink NXQL (/2/query)
def sexpr(text):
    toks = re.findall(r'\(|\)|#"(?:[^"]|"")*"|"(?:[^"\\]|\\.)*"|[^\s()]+', text)
    pos = 0

    def read():
        nonlocal pos
        t = toks[pos]
        pos += 1
        if t == "(":
            lst = []
            while toks[pos] != ")":
                lst.append(read())
            pos += 1
            return lst
        if t == ")":
            raise ValueError("unexpected )")
        return t
    try:
        res = read()
    except (IndexError, ValueError):
        raise HttpError(400, "Error: syntax error in NXQL query")
    if pos != len(toks):
        raise HttpError(400, "Error: syntax error in NXQL query (trailing tokens)")
    return res


def nx_name(tok):
    return tok[2:-1].replace('""', '"') if tok.startswith('#"') else tok


def nx_value(v):
    if isinstance(v, list) and len(v) == 2:
        kind, raw = v[0], v[1].strip('"')
        if kind in ("integer", "identifier", "long"):
            return int(raw)
        if kind in ("real", "float"):
            return float(raw)
        if kind == "datetime":
            return parse_dt(raw)
        return raw
    return v.strip('"')


def nxql(h, q):
    nx = DATA["nexthink"]
    auth = h.headers.get("Authorization", "")
    try:
        user, _, pw = base64.b64decode(auth[6:]).decode().partition(":") if auth.startswith("Basic ") else ("", "", "")
    except Exception:
        user, pw = "", ""
    if nx["users"].get(user) != pw:
        raise HttpError(401, "Error: authentication failed")
    platform = q.get("platform", "windows")
    fmt = q.get("format", "csv")
    if "query" not in q:
        raise HttpError(400, "Error: no query")
    tree = sexpr(q["query"])
    if not isinstance(tree, list) or not tree or tree[0] != "select":
        raise HttpError(400, "Error: the query must start with select")
    cols_spec, frm, limit = tree[1], None, None
    for part in tree[2:]:
        if isinstance(part, list) and part and part[0] == "from":
            frm = part
        elif isinstance(part, list) and part and part[0] == "limit":
            limit = int(part[1])
        elif isinstance(part, list) and part and part[0] == "compute":
            pass
        elif isinstance(part, list) and part and part[0] == "order_by":
            pass
    if frm is None:
        raise HttpError(400, "Error: missing from")
    tables = frm[1] if isinstance(frm[1], list) else [frm[1]]
    tdata = nx["platforms"].get(platform, {})
    for t in tables:
        if t not in tdata:
            raise HttpError(400, "Error: unknown table '%s'" % t)
    main = tables[-1]
    rows = []
    for r in tdata[main]:
        row = {main: r}
        for t in tables[:-1]:
            row[t] = next((x for x in tdata[t] if x.get("id") == r.get(t + "_id")), None)
            if row[t] is None:
                break
        else:
            rows.append(row)
    for cond in frm[2:]:
        if cond[0] == "where":
            tbl = cond[1]
            for c in cond[2:]:
                op, field, val = c[0], nx_name(c[1]), nx_value(c[2])
                if op not in CMP:
                    raise HttpError(400, "Error: unsupported operator " + op)
                rows = [r for r in rows if r.get(tbl) is not None and compare(op, r[tbl].get(field), val)]
        elif cond[0] == "between":
            lo = now() if cond[1] == "now" else parse_dt(cond[1])
            hi = now() if cond[2] == "now" else parse_dt(cond[2])
            tf = nx.get("timeFields", {}).get(main)
            if tf:
                rows = [r for r in rows if parse_dt(r[main].get(tf)) and lo <= parse_dt(r[main].get(tf)) <= hi]
    specs = cols_spec if isinstance(cols_spec, list) else [cols_spec]
    cols = []
    for s in specs:
        if isinstance(s, list):
            cols.append((s[0], nx_name(s[1]), s[0].lower() + "/" + nx_name(s[1]).lower()))
        else:
            cols.append((main, nx_name(s), nx_name(s).lower()))
    for tbl, field, _ in cols:
        known = set().union(*[set(x) for x in tdata[tbl]]) if tdata[tbl] else set()
        if tdata[tbl] and field not in known:
            raise HttpError(400, "Error: unknown field '%s' of table '%s'" % (field, tbl))
    if limit is not None:
        rows = rows[:limit]

    def cell(v):
        return "" if v is None else v
    table = [[cell((r.get(tbl) or {}).get(field)) for tbl, field, _ in cols] for r in rows]
    if fmt == "json":
        return 200, [dict(zip([c[2] for c in cols], line)) for line in table]
    buf = io.StringIO()
    w = csv.writer(buf, delimiter="\t", lineterminator="\r\n")
    w.writerow([c[2] for c in cols])
    for line in table:
        w.writerow(line)
    return 200, ("text/csv", buf.getvalue())


# ---------------------------------------------------------------- client agent API
def agent_token(form):
    ag = DATA["agent"]
    if form.get("grant_type") != "client_credentials" or ag["clients"].get(form.get("client_id")) != form.get("client_secret"):
        raise HttpError(400, {"error": "invalid_client"})
    tok, life = issue_token("agent", client=form.get("client_id"))
    return 200, {"access_token": tok, "expires_in": life, "token_type": "Bearer", "scope": "api"}


def agent_api(h, method, rest, q, body):
    auth = h.headers.get("Authorization", "")
    if not auth.startswith("Bearer ") or not check_token(auth[7:], "agent"):
        raise HttpError(401, {"errors": [{"code": "unauthorized", "message": "missing or expired token"}]})
    ag, st = DATA["agent"], STATE["agent"]
    p = "/".join(rest)
    with LOCK:
        m = re.match(r"^endpoints/(\d+)/(?:accounts/(\d+)/)?status$", p)
        if m and method == "GET":
            dev = agent_device(int(m.group(1)), q.get("orgCode"))
            if m.group(2):
                acc = next((a for a in dev.get("accounts", []) if a["code"] == int(m.group(2))), None)
                if acc is None:
                    raise HttpError(404, {"errors": [{"code": "notFound", "message": "account"}]})
                return 200, {"isOnline": acc.get("isOnline", False), "lastAction": acc.get("lastAction")}
            return 200, {"isOnline": dev.get("isOnline", False), "lastAction": dev.get("lastAction")}
        if p == "directconnections/begin" and method == "POST":
            dev = agent_device(int(body["deviceCode"]), body.get("orgCode"))
            cid = str(uuid.uuid4())
            st["direct"][cid] = {"status": 2 if dev.get("isOnline") else 1, "device": dev["code"], "until": time.time() + 300}
            return 200, {"id": cid, "status": st["direct"][cid]["status"]}
        m = re.match(r"^directconnections/([0-9a-fA-F-]{36})/(end|status|keepalive)$", p)
        if m:
            dc = st["direct"].get(m.group(1).lower())
            if dc is None:
                raise HttpError(404, {"errors": [{"code": "notFound", "message": "direct connection"}]})
            if dc["until"] < time.time():
                dc["status"] = 0
            if m.group(2) == "end" and method == "POST":
                dc["status"] = 0
                return 204, None
            if m.group(2) == "status" and method == "GET":
                return 200, dc["status"]
            if m.group(2) == "keepalive" and method == "PUT":
                if dc["status"] == 0:
                    return 200, False
                dc["until"] = time.time() + int((body or {}).get("timeout", 60))
                return 200, True
        m = re.match(r"^endpoints/(\d+)(?:/accounts/(\d+))?/actualize$", p)
        if m and method == "POST":
            agent_device(int(m.group(1)), (body or {}).get("orgCode"))
            aid = str(uuid.uuid4())
            st["actualize"][aid] = {"kind": "accounts" if m.group(2) else "endpoints", "start": time.time()}
            return 200, {"id": aid, "status": 1}
        m = re.match(r"^(endpoints|accounts)/actualize/([0-9a-fA-F-]{36})/status$", p)
        if m and method == "GET":
            a = st["actualize"].get(m.group(2).lower())
            if a is None or a["kind"] != m.group(1):
                raise HttpError(404, {"errors": [{"code": "notFound", "message": "actualize"}]})
            age = time.time() - a["start"]
            return 200, 5 if age >= ag.get("actualizeSeconds", 1) else 2
        m = re.match(r"^scripts/(\d+)$", p)
        if m and method == "GET":
            s = next((x for x in ag["scripts"] if x["code"] == int(m.group(1))), None)
            if s is None:
                raise HttpError(404, {"errors": [{"code": "notFound", "message": "script"}]})
            return 200, {k: v for k, v in s.items() if k != "output"}
        if p == "scripts" and method == "GET":
            org = int(q.get("orgCode", 0))
            return 200, [{k: v for k, v in s.items() if k != "output"} for s in ag["scripts"] if s.get("orgCode") in (None, org) or s.get("isShared")]
        if p == "scripts/run" and method == "POST":
            res = []
            for job in body or []:
                s = next((x for x in ag["scripts"] if x["code"] == job.get("scriptCode")), None)
                if s is None:
                    raise HttpError(404, {"errors": [{"code": "notFound", "message": "script %s" % job.get("scriptCode")}]})
                for ep in job.get("endpoints", []):
                    dev = agent_device(int(ep["deviceCode"]), q.get("orgCode"))
                    st["seq"] += 1
                    tid = rid = st["seq"]
                    acc = next((a["name"] for a in dev.get("accounts", []) if a["code"] == ep.get("deviceAccountCode")), None)
                    out = s.get("output", "").replace("{parameters}", job.get("commandLineParameters") or "").replace("{device}", dev["name"])
                    st["tasks"][tid] = {"status": 2 if dev.get("isOnline") else 1}
                    st["revisions"].append({"code": rid, "account": acc, "device": dev["name"], "deviceCode": dev["code"],
                                            "deviceAccountCode": ep.get("deviceAccountCode"), "orgCode": dev.get("orgCode"),
                                            "script": s["name"], "createDate": iso(now()),
                                            "status": 1 if dev.get("isOnline") else 5, "output": out if dev.get("isOnline") else None,
                                            "measures": []})
                    res.append({"scriptCode": s["code"], "revisionCode": rid, "taskCode": tid, "deviceCode": dev["code"],
                                "deviceAccountCode": ep.get("deviceAccountCode")})
            return 200, res
        if p == "revision" and method == "GET":
            revs = [r for r in ag.get("revisions", []) + st["revisions"] if str(r.get("orgCode")) == q.get("orgCode")]
            if q.get("deviceCode"):
                revs = [r for r in revs if str(r.get("deviceCode")) == q["deviceCode"]]
            if q.get("deviceAccountCode"):
                revs = [r for r in revs if str(r.get("deviceAccountCode")) == q["deviceAccountCode"]]
            if q.get("from"):
                revs = [r for r in revs if parse_dt(r["createDate"]) >= parse_dt(q["from"])]
            if q.get("to"):
                revs = [r for r in revs if parse_dt(r["createDate"]) <= parse_dt(q["to"])]
            return 200, [{k: v for k, v in r.items() if k in ("code", "account", "device", "script", "createDate", "status", "output", "measures")} for r in revs]
        m = re.match(r"^revision/(\d+)/output$", p)
        if m and method == "GET":
            r = next((x for x in ag.get("revisions", []) + st["revisions"] if x["code"] == int(m.group(1)) and str(x.get("orgCode")) == q.get("orgCode")), None)
            if r is None:
                raise HttpError(404, {"errors": [{"code": "notFound", "message": "revision"}]})
            return 200, {k: v for k, v in r.items() if k in ("code", "account", "device", "script", "createDate", "status", "output", "measures")}
        m = re.match(r"^tasks/(\d+)/status(?:/(\d+))?$", p)
        if m:
            t = st["tasks"].get(int(m.group(1)))
            if t is None:
                raise HttpError(404, {"errors": [{"code": "notFound", "message": "task"}]})
            if m.group(2) and method == "POST":
                if int(m.group(2)) != 5 or t["status"] == 2:
                    raise HttpError(409, {"errors": [{"code": "conflict", "message": "task cannot change to that status"}]})
                t["status"] = 6
                return 200, {"status": t["status"]}
            if method == "GET":
                return 200, {"status": t["status"]}
        m = re.match(r"^phoenix-connections(/admin)?$", p)
        if m and method == "POST":
            dev = agent_device(int(body["deviceCode"]), body.get("orgCode"))
            if not dev.get("isOnline"):
                return 200, {"errors": [{"code": "deviceOffline", "message": "device is offline"}]}
            cid = str(uuid.uuid4())
            st["phoenix"][cid] = {"status": 0, "elevated": bool(m.group(1)), "device": dev["code"], "account": body.get("accountCode")}
            return 200, {"connectionId": cid, "phoenixServiceUrl": ag.get("phoenixServiceUrl", h.base_url() + "/phoenix"), "secret": secrets.token_hex(16)}
        m = re.match(r"^phoenix-connections/([0-9a-fA-F-]{36})(/status)?$", p)
        if m:
            c = st["phoenix"].get(m.group(1).lower())
            if c is None:
                return 404, {"errors": [{"code": "notFound", "message": "connection"}]}
            if m.group(2) and method == "GET":
                return 200, {"status": c["status"]}
            if not m.group(2) and method == "DELETE":
                c["status"] = 2
                return 204, None
    raise HttpError(404, {"errors": [{"code": "notFound", "message": p}]})


def agent_device(code, org):
    dev = next((d for d in DATA["agent"]["devices"] if d["code"] == code), None)
    if dev is None or (org is not None and str(dev.get("orgCode")) != str(org)):
        raise HttpError(404, {"errors": [{"code": "notFound", "message": "device %s" % code}]})
    return dev


# ---------------------------------------------------------------- Matrix42
def b64url(b):
    return base64.urlsafe_b64encode(b).rstrip(b"=").decode()


def m42_jwt(user):
    import hmac, hashlib
    lifetime = int(DATA.get("settings", {}).get("tokenLifetimeSeconds", 3600))
    exp = int(time.time()) + lifetime
    head = b64url(json.dumps({"alg": "HS256", "typ": "JWT"}).encode())
    pay = b64url(json.dumps({"sub": user["Id"], "unique_name": user["LoginName"], "exp": exp, "jti": secrets.token_hex(8)}).encode())
    sig = b64url(hmac.new(DATA["m42"]["signingKey"].encode(), (head + "." + pay).encode(), hashlib.sha256).digest())
    tok = head + "." + pay + "." + sig
    with LOCK:
        TOKENS[tok] = {"realm": "m42", "expires": exp, "user": user["Id"]}
    return tok, exp


def m42_where(expr):
    """Matrix42 fragment filter subset: 'A = 'x' AND B < 'y'', '=', '<>', '<', '>', '<=', '>=', 'like' (% wildcard)."""
    if not expr or not expr.strip():
        return lambda r: True
    ors = [p for p in re.split(r"\s+or\s+(?=(?:[^']*'[^']*')*[^']*$)", expr.strip(), flags=re.I)]
    groups = []
    for o in ors:
        conds = []
        for c in re.split(r"\s+and\s+(?=(?:[^']*'[^']*')*[^']*$)", o.strip(), flags=re.I):
            c = c.strip().strip("()").strip()
            m = re.match(r"^(.+?)\s+(is(?:\s+not)?)\s+(null)$", c, re.I) or \
                re.match(r"^(.+?)\s*(<>|<=|>=|=|<|>|\s+like\s+)\s*('(?:[^']|'')*'|\S+)$", c, re.I)
            if not m:
                raise HttpError(400, {"Message": "Invalid where expression: " + c})
            path, op, val = m.group(1).strip(), m.group(2).strip().lower(), m.group(3)
            op = re.sub(r"\s+", " ", op)
            val = None if op.startswith("is") else val[1:-1].replace("''", "'") if val.startswith("'") else (int(val) if re.match(r"^-?\d+$", val) else val)
            conds.append((path, op, val))
        groups.append(conds)

    def test(r, path, op, val):
        v = get_key(r, path)
        if op == "like":
            return v is not None and re.match("^" + re.escape(str(val)).replace("%", ".*").replace("_", ".") + "$", str(v), re.I) is not None
        if op.startswith("is"):
            return (v is None) == (op == "is")
        return compare({"=": "eq", "<>": "ne", "<": "lt", ">": "gt", "<=": "le", ">=": "ge"}[op], v, val)
    return lambda r: any(all(test(r, *c) for c in g) for g in groups)


def get_key(r, key):
    k = next((x for x in r if x.lower() == key.lower()), None)
    return r.get(k) if k else None


def m42_rows(ddname):
    """Rows of a data definition: the data file's rows plus the tickets kept in memory."""
    m = DATA["m42"]
    rows = list(STATE["m42"]["fragments"].setdefault(ddname, copy.deepcopy(m["fragments"].get(ddname, []))))
    if ddname.lower() == "plstsapitokenbase":
        rows += [{"ID": t["Id"], "Name": t["Name"], "ValidUntil": t["ValidUntil"], "UserId": t["UserId"]}
                 for t in STATE["m42"]["apiTokens"]]
    for t in STATE["m42"]["tickets"].values():
        if ddname.lower() in ("spscommonclassbase", "spsactivityclassbase"):
            rows.append(dict(t["base"], ID=t["id"], TypeID=t["typeId"], **{"[Expression-ObjectId]": t["id"]}))
    return rows


def m42_select(rows, columns):
    cols = [c.strip() for c in (columns or "").split(",") if c.strip()]
    return [{c: get_key(r, c) for c in cols} if cols else r for r in rows]


def m42_user(h):
    auth = h.headers.get("Authorization", "")
    info = check_token(auth[7:], "m42") if auth.startswith("Bearer ") else None
    if not info:
        raise HttpError(401, {"Message": "Authorization has been denied for this request."})
    return next(u for u in DATA["m42"]["users"] if u["Id"] == info["user"])


def m42_ticket(tid):
    t = STATE["m42"]["tickets"].get(str(tid).lower())
    if t is None:
        raise HttpError(404, {"Message": "Object '%s' not found" % tid})
    return t


def m42_summary(t):
    m = DATA["m42"]
    b = t["base"]
    return {"TicketObjectId": t["id"], "Name": b["TicketNumber"], "ActivityType": t["type"], "Summary": b.get("Subject"),
            "Status": m["states"].get(str(b["State"]), str(b["State"])), "StatusId": b["State"],
            "AssetCIName": "SPSComputerType" if b.get("Asset") else None, "AssetName": b.get("AssetName"),
            "ServiceName": b.get("ServiceName"), "ServiceId": b.get("Service") or "00000000-0000-0000-0000-000000000000",
            "Sid": b.get("InitiatorSid"), "IsPrimaryAccount": True}


JOURNAL_KINDS = {1: "Created", 2: "Updated", 3: "Closed", 4: "Transformed", 5: "Paused", 6: "Forwarded", 7: "Reopened", 8: "Working time"}


def m42_journal(t, user, text, kind):
    t["journal"].append({"ActivityObjectId": t["id"], "CreationDate": iso(now()), "CreatedBy": user["LoginName"] if user else None,
                         "Header": JOURNAL_KINDS.get(kind, "Journal entry"), "Description": re.sub(r"<[^>]+>", "", text or ""),
                         "DescriptionHtml": text, "IsVisibleForUser": kind != 8, "EntryType": kind})


def m42_detail(t):
    b, m = t["base"], DATA["m42"]
    user = next((u for u in m["fragments"].get("SPSUserClassBase", []) if u["ID"] == b.get("Initiator")), {})
    return dict(m42_summary(t), CreationDate=b.get("CreatedDate"), ClosingDate=b.get("ClosedDate"), AffectedUserId=b.get("Initiator"),
                AffectedUser=user.get("Name"), AssetId=b.get("Asset"), Description=re.sub(r"<[^>]+>", "", b.get("DescriptionHTML") or ""),
                DescriptionHtml=b.get("DescriptionHTML"), Solution=re.sub(r"<[^>]+>", "", b.get("SolutionHTML") or ""), SolutionHtml=b.get("SolutionHTML"),
                PriorityId=b.get("Priority"), ImpactId=b.get("Impact"), UrgencyId=b.get("Urgency"), CategoryId=b.get("Category"))


def m42_new_ticket(user, body, activitytype):
    m, st = DATA["m42"], STATE["m42"]
    tid = str(uuid.uuid4())
    st["seq"] += 1
    initiator = next((x for x in m["fragments"].get("SPSUserClassBase", []) if str(x.get("ID")).lower() == str(body.get("User", "")).lower()), None)
    if initiator is None:
        raise HttpError(400, {"Message": "Initiator user not found"})
    asset = next((x for x in m["fragments"].get("SPSAssetClassBase", []) if str(x.get("ID")).lower() == str(body.get("Asset") or "").lower()), None)
    kind = "SPSActivityTypeTicket" if int(activitytype or 0) in (0, 4) else ("SPSActivityTypeServiceRequest" if int(activitytype) == 3 else "SPSActivityTypeIncident")
    t = {"id": tid, "type": kind, "typeId": m["typeIds"][kind], "journal": [], "workingTimes": [],
         "base": {"TicketNumber": "TCK%06d" % st["seq"], "Subject": body.get("Subject"), "DescriptionHTML": body.get("DescriptionHTML"),
                  "SolutionHTML": body.get("SolutionHTML"), "State": 200, "Initiator": initiator["ID"], "InitiatorSid": initiator.get("Sid"),
                  "Asset": asset["ID"] if asset else None, "AssetName": get_key(asset, "T(SPSComputerClassBase).Name") if asset else None,
                  "Service": body.get("Service"), "Category": body.get("Category"), "Impact": body.get("Impact"), "Urgency": body.get("Urgency"),
                  "Priority": body.get("Priority"), "ResponsibleRole": body.get("ResponsibleRole"), "ResponsibleUser": body.get("ResponsibleUser"),
                  "CreatedDate": iso(now()), "ClosedDate": None, "CreatedBy": user["LoginName"]}}
    st["tickets"][tid] = t
    m42_journal(t, user, "Ticket created", 1)
    return t


def m42_route(h, method, path, q, body):
    m, st = DATA["m42"], STATE["m42"]
    p = re.sub(r"^/m42Services/api/", "", path, flags=re.I)
    pl = p.lower()
    with LOCK:
        if pl == "apitoken/generateaccesstokenfromapitoken" and method == "POST":
            key = h.headers.get("Authorization", "")[7:]
            tok = next((t for t in st["apiTokens"] if t["ApiToken"] == key), None)
            if tok is None or not tok.get("Enabled", True) or (tok.get("ValidUntil") and parse_dt(tok["ValidUntil"]) < now()):
                raise HttpError(401, {"Message": "Invalid API token"})
            user = next(u for u in m["users"] if u["Id"] == tok["UserId"])
            raw, exp = m42_jwt(user)
            return 200, {"RawToken": raw, "LifeTime": iso(datetime.fromtimestamp(exp, timezone.utc))}
        if pl == "login/win":   # Windows sign-in (Negotiate) is not rebuilt: the challenge a server sends, no more
            return 401, {"Message": "Windows authentication required"}, {"WWW-Authenticate": "Negotiate"}
        if path.lower() == "/api/2/createapitoken" or pl == "apitoken/generateapitokenforme":
            user = m42_user(h)
            name = q.get("name") or (body or {}).get("Name") or "F4SD_" + secrets.token_hex(4)
            days = int(q.get("expires") or (body or {}).get("ExpirationDays") or 30)
            tok = {"Id": str(uuid.uuid4()), "ApiToken": secrets.token_urlsafe(32), "Name": name, "Enabled": True,
                   "ValidUntil": iso(now() + timedelta(days=days)), "UserId": user["Id"]}
            st["apiTokens"].append(tok)
            raw, exp = m42_jwt(user)
            return 200, dict({k: v for k, v in tok.items() if k != "Id"}, accessToken=raw, expiresIn=exp - int(time.time()))
        user = m42_user(h)
        if pl == "userinfo" and method == "GET":
            return 200, {k: v for k, v in user.items() if k not in ("Roles", "Permissions", "Sid")}
        mm = re.match(r"^userinfo/permissions/([0-9a-f-]{36})$", pl)
        if mm:
            u = next((x for x in m["users"] if x["Id"].lower() == mm.group(1)), None)
            if u is None:
                raise HttpError(404, {"Message": "user not found"})
            return 200, {"UserId": u["Id"], "Permissions": u.get("Permissions", [])}
        if pl == "f4sd/isalive":
            return 200, True
        if pl == "f4sd/settings":
            return 200, m["settings"]
        if pl == "f4sd/tickets":
            days = int(q.get("closedtickethistory") or 0)
            res = [m42_summary(t) for t in st["tickets"].values()
                   if (t["base"].get("InitiatorSid") or "").lower() == q.get("sid", "").lower()
                   and (t["base"]["State"] != 204 or (t["base"]["ClosedDate"] and parse_dt(t["base"]["ClosedDate"]) >= now() - timedelta(days=days)))]
            return 200, res
        mm = re.match(r"^f4sd/ticket/([0-9a-f-]{36})(/history|/solution)?$", pl)
        if mm:
            t = m42_ticket(mm.group(1))
            if not mm.group(2) and method == "GET":
                return 200, m42_detail(t)
            if mm.group(2) == "/history" and method == "GET":
                return 200, t["journal"]
            if mm.group(2) == "/solution" and method == "POST":
                t["base"]["SolutionHTML"] = body if isinstance(body, str) else json.dumps(body)
                return 204, None
        if pl == "f4sd/newticket":
            u = next((x for x in m["fragments"].get("SPSUserClassBase", []) if (x.get("Sid") or "").lower() == q.get("sid", "").lower()), None)
            if u is None:
                raise HttpError(404, {"Message": "user not found"})
            a = next((x for x in m["fragments"].get("SPSAssetClassBase", []) if q.get("assetname") and (get_key(x, "T(SPSComputerClassBase).Name") or "").lower() == q["assetname"].lower()), None)
            # the columns of M42Wpm-User-NewTicket: the link that opens a new ticket of the user (and asset), and the
            # names of its parameters that take the subject and the description
            return 200, {"Link": "%s/newticket?user=%s%s" % (h.base_url(), u["ID"], "&asset=" + a["ID"] if a else ""),
                         "SubjectParameter": "subject", "DescriptionParameter": "description"}
        if pl == "f4sd/rolememberships":
            u = next((x for x in m["users"] if (x.get("Sid") or "").lower() == q.get("sid", "").lower()), None)
            if u is None:
                raise HttpError(404, {"Message": "user not found"})
            roles = [r for r in m["fragments"].get("SPSSecurityClassRole", []) if r["ID"] in u.get("Roles", [])]
            return 200, {"User": {k: v for k, v in u.items() if k not in ("Roles", "Permissions", "Sid")}, "Roles": [{"Id": r["ID"], "Name": r["Name"]} for r in roles]}
        if pl == "f4sd/ticketoverview/countsbyroles" and method == "POST":
            res = {}
            for rid in body.get("RoleGuids", []):
                mine = [t for t in st["tickets"].values() if str(t["base"].get("ResponsibleRole") or "").lower() == rid.lower()]
                counts = {"open": sum(1 for t in mine if t["base"]["State"] != 204), "new": sum(1 for t in mine if t["base"]["State"] == 200),
                          "paused": sum(1 for t in mine if t["base"]["State"] == 202), "closed": sum(1 for t in mine if t["base"]["State"] == 204)}
                res[rid] = {k: counts.get(k.lower(), 0) for k in body.get("Keys") or counts}
            return 200, {"CountsByRole": res}
        if pl in ("f4sd/dataqueryrelationitems", "f4sd/dataqueryrelationitems/count") and method == "POST":
            if body.get("RelationName"):
                rel = m["relations"].get(body["EntityClassName"], {}).get(body["RelationName"], {})
                ids = rel.get(str(body.get("FragmentId")).lower(), [])
                rows = [r for r in m42_rows(rel.get("@target", "")) if r["ID"] in ids]
            else:
                rows = m42_rows(body["EntityClassName"])
                types = [x.strip() for x in (body.get("EntityTypeName") or "").split(",") if x.strip()]
                if types:
                    rows = [r for r in rows if not r.get("@type") or r["@type"] in types]
                rows = [r for r in rows if m42_where(body.get("WhereExpression"))(r)]
                if body.get("search"):
                    rows = [r for r in rows if any(body["search"].lower() in str(v).lower() for v in r.values())]
            if pl.endswith("/count"):
                return 200, len(rows)
            size, page = int(body.get("pageSize") or 0), int(body.get("page") or 0)
            if size > 0:
                rows = rows[page * size:(page + 1) * size]
            cols = [c.strip() for c in (body.get("columns") or "").split(",") if c.strip()]
            return 200, [dict({k: v for k, v in r.items() if not k.startswith(("T(", "@", "Accounts."))}, **{c: get_key(r, c) for c in cols}) for r in rows]
        mm = re.match(r"^data/fragments/([^/]+)$", p, re.I)
        if mm and method == "GET":
            rows = [r for r in m42_rows(mm.group(1)) if m42_where(q.get("where"))(r)]
            if q.get("sort"):
                field, _, d = q["sort"].partition(" ")
                rows.sort(key=lambda r: str(get_key(r, field)), reverse=d.strip().lower() == "desc")
            size, page = int(q.get("pagesize") or 0), int(q.get("pagenumber") or 0)
            if size > 0:
                rows = rows[page * size:(page + 1) * size]
            return 200, m42_select(rows, q.get("columns"))
        mm = re.match(r"^data/objects/([^/]+)/([0-9a-f-]{36})$", pl)
        if mm and method == "GET":
            t = m42_ticket(mm.group(2))
            return 200, {"ID": t["id"], "SPSActivityClassBase": dict(t["base"], ID=t["id"]), "SPSCommonClassBase": {"ID": t["id"], "TypeID": t["typeId"]},
                         "SPSActivityClassIncident": dict(t.get("incident", {}))}
        mm = re.match(r"^data/objects/([^/]+)$", pl)
        if mm and method == "PUT":
            t = m42_ticket(body.get("ID") or body.get("SPSActivityClassBase", {}).get("ID"))
            base, incident = body.get("SPSActivityClassBase") or {}, body.get("SPSActivityClassIncident") or {}
            for k, v in base.items():
                if k != "ID":
                    t["base"][k] = v
            if "AffectedAsset" in base or "Asset" in incident:   # the ticket's asset: set by AffectedAsset, removed by the incident's Asset null
                aid = str(t["base"].pop("AffectedAsset", None) or incident.pop("Asset", None) or "").lower()
                a = next((x for x in m["fragments"].get("SPSAssetClassBase", []) if str(x["ID"]).lower() == aid), None)
                t["base"].update(Asset=a["ID"] if a else None, AssetName=get_key(a, "T(SPSComputerClassBase).Name") if a else None)
            t.setdefault("incident", {}).update(incident)
            m42_journal(t, user, "Ticket updated", 2)
            return 200, t["id"]
        mm = re.match(r"^ticket/create$", pl)
        if mm and method == "POST":
            return 200, m42_new_ticket(user, body or {}, q.get("activitytype"))["id"]
        if pl == "ticket/close" and method == "POST":
            for oid in body["ObjectIds"]:
                t = m42_ticket(oid)
                t["base"].update(State=204, ClosedDate=iso(now()), SolutionHTML=body.get("Comments"), ErrorType=body.get("ErrorType"), ClosingReason=body.get("Reason"))
                m42_journal(t, user, body.get("Comments"), 3)
            return 204, None
        if pl == "ticket/transform" and method == "POST":
            for oid in body["ObjectIds"]:
                t = m42_ticket(oid)
                if t["type"] != body.get("SourceTypeName"):
                    raise HttpError(400, {"Message": "Object is not of type " + str(body.get("SourceTypeName"))})
                t["type"], t["typeId"] = body["TargetTypeName"], m["typeIds"][body["TargetTypeName"]]
                m42_journal(t, user, "Transformed to " + body["TargetTypeName"], 4)
            return 204, None
        if pl == "activity/pause" and method == "POST":
            for oid in body["ObjectIds"]:
                t = m42_ticket(oid)
                if t["base"]["State"] == 204:
                    raise HttpError(400, {"Message": "A closed activity cannot be paused"})
                t["base"].update(State=202, ReminderDate=body.get("ReminderDate"), DoNotEscalateWhilePaused=body.get("NotEscalateWhilePaused"), PauseReason=body.get("Reason"))
                m42_journal(t, user, body.get("Comments"), 5)
            return 204, None
        if pl == "activity/forward" and method == "POST":
            for item in body["Tickets"]:
                t = m42_ticket(item["Item2"])
                t["base"].update(ResponsibleRole=body.get("RoleId") or t["base"].get("ResponsibleRole"), ResponsibleUser=body.get("UserId"), State=201)
                m42_journal(t, user, body.get("Comments"), 6)
            return 204, None
        if pl == "activity/reopen" and method == "POST":
            for oid in body["ObjectIds"]:
                t = m42_ticket(oid)
                if t["base"]["State"] != 204:
                    raise HttpError(400, {"Message": "Only closed activities can be reopened"})
                t["base"].update(State=201, ClosedDate=None)
                m42_journal(t, user, body.get("Reason"), 7)
            return 204, None
        if pl == "activity/trackworkingtime" and method == "POST":
            for oid in body["ObjectIds"]:
                t = m42_ticket(oid)
                if int(body.get("Minutes") or 0) <= 0:
                    raise HttpError(400, {"Message": "Minutes must be positive"})
                if body.get("TypeId") and body["TypeId"].lower() != t["typeId"].lower():
                    raise HttpError(400, {"Message": "TypeId is not the type of the activity"})
                t["workingTimes"].append({k: body.get(k) for k in ("Begin", "End", "Minutes", "Description", "ActivityType")})
                m42_journal(t, user, body.get("Description"), 8)
            return 204, None
        mm = re.match(r"^activity/quickcalltemplateinfo/([0-9a-f-]{36})$", pl)
        if mm and method == "GET":
            qc = next((x for x in m["quickCalls"] if x["Id"].lower() == mm.group(1)), None)
            if qc is None:
                raise HttpError(404, {"Message": "quick call not found"})
            return 200, {k: (None if v is None else str(v)) for k, v in qc.items()}
        if pl == "journal/add" and method == "POST":
            t = m42_ticket(body["ObjectId"])
            m42_journal(t, user, body.get("Comments"), body.get("EntryType", 0))
            return 204, None
        if pl == "dataobject/delete" and method == "POST":
            refs = {k.lower() for k in (body.get("ObjectReferences") or {})}
            before = len(st["apiTokens"])
            st["apiTokens"] = [t for t in st["apiTokens"] if t["Id"].lower() not in refs]
            for oid in list(st["tickets"]):
                if oid in refs:
                    del st["tickets"][oid]
            return 200, before - len(st["apiTokens"])
    raise HttpError(404, {"Message": "No HTTP resource was found that matches the request URI '%s'." % path})


# ---------------------------------------------------------------- HTTP plumbing
STATE = {"agent": {"direct": {}, "actualize": {}, "tasks": {}, "revisions": [], "phoenix": {}, "seq": 1000},
         "m42": {"tickets": {}, "apiTokens": [], "fragments": {}, "seq": 0}}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "LordalixStandIn/1.0"

    def log_message(self, fmt, *args):
        if os.environ.get("STUB_HTTP_LOG"):
            sys.stderr.write("%s %s\n" % (self.command, self.path))

    def base_url(self):
        return "http://" + (self.headers.get("Host") or "127.0.0.1:%d" % self.server.server_port)

    def read_body(self):
        n = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(n) if n else b""
        return raw

    def send(self, status, body, headers=None):
        if isinstance(body, tuple):
            ctype, payload = body[0], body[1].encode("utf-8")
        elif body is None:
            ctype, payload = None, b""
        elif isinstance(body, str) and status >= 400 and not body.startswith("{"):
            ctype, payload = "text/plain", body.encode("utf-8")
        else:
            ctype, payload = "application/json; charset=utf-8", json.dumps(body, default=str).encode("utf-8")
        self.send_response(status)
        if ctype:
            self.send_header("Content-Type", ctype)
        for k, v in (headers or {}).items():
            self.send_header(k, v)
        self.send_header("Content-Length", str(len(payload)))
        self.end_headers()
        self.wfile.write(payload)

    def handle_any(self):
        parts = urlsplit(self.path)
        path, q = unquote(parts.path), parse_query(parts.query)
        raw = self.read_body()
        ctype = self.headers.get("Content-Type", "")
        form = dict(parse_qsl(raw.decode("utf-8", "replace"))) if "form-urlencoded" in ctype else {}
        body = None
        if raw and "json" in ctype:
            try:
                body = json.loads(raw)
            except ValueError:
                return self.send(400, {"error": "invalid json"})
        elif raw and not form:
            try:
                body = json.loads(raw)
            except ValueError:
                body = raw.decode("utf-8", "replace")
        m = self.command
        try:
            r = route(self, m, path, q, form, body)
            status, payload = r[0], r[1]
            self.send(status, payload, r[2] if len(r) > 2 else None)
        except HttpError as e:
            self.send(e.status, e.body if e.body is not None else {"error": str(e.status)})
        except Exception as e:  # a fault in the stand-in answers 500, as a server would
            import traceback
            traceback.print_exc()
            self.send(500, {"error": "internal", "message": str(e)})

    do_GET = do_POST = do_PUT = do_DELETE = do_PATCH = handle_any


def route(h, method, path, q, form, body):
    m = re.match(r"^/([^/]+)/oauth2/v2\.0/token$", path)
    if m and method == "POST":
        return graph_token(h, m.group(1), form)
    m = re.match(r"^/(v1\.0|beta)/(.+)$", path)
    if m:
        return graph_request(h, method, m.group(1), m.group(2), q, body)
    m = re.match(r"^/cctrustoauth2/([^/]+)/tokens/clients$", path)
    if m and method == "POST":
        return citrix_token(h, m.group(1), form)
    m = re.match(r"^/cvad/manage/(.+)$", path)
    if m:
        return citrix_manage(h, method, m.group(1).strip("/").split("/"), q, body)
    m = re.match(r"^(/monitorodata/|/Citrix/Monitor/OData/v4/Data/)(.+)$", path, re.I)
    if m and method == "GET":
        return citrix_monitor(h, m.group(1), m.group(2), q)
    if path == "/2/query" and method == "GET":
        return nxql(h, q)
    if path.endswith("/connect/token") and method == "POST":
        return agent_token(form)
    m = re.match(r"^.*/lordalix/(.+)$", path)
    if m:
        return agent_api(h, method, m.group(1).strip("/").split("/"), q, body)
    if re.match(r"^/(m42Services|api/2)/", path, re.I):
        return m42_route(h, method, path, q, body)
    raise HttpError(404, {"error": "not found", "path": path})


class TlsOrPlainServer(ThreadingHTTPServer):
    """Plain HTTP and, on the same port, TLS: a connection that opens with a TLS ClientHello (byte 0x16)
    is wrapped with the self-signed certificate made at start (the Matrix42 client uses https for its
    API-token calls whatever the setting)."""
    tls = None

    def handle_error(self, request, client_address):
        if not isinstance(sys.exc_info()[1], (ConnectionError, ssl.SSLError)):   # not a client that connects and goes (CheckOnline)
            super().handle_error(request, client_address)

    def finish_request(self, request, client_address):
        if self.tls is None or request.recv(1, socket.MSG_PEEK) != b"\x16":
            return super().finish_request(request, client_address)
        with self.tls.wrap_socket(request, server_side=True) as conn:
            super().finish_request(conn, client_address)


def make_cert(port):
    """Self-signed certificate for 127.0.0.1/localhost by Debian's openssl, in <tmp>/http-stub-PORT/cert.pem."""
    folder = os.path.join(tempfile.gettempdir(), "http-stub-%d" % port)
    os.makedirs(folder, exist_ok=True)
    cert, key = os.path.join(folder, "cert.pem"), os.path.join(folder, "key.pem")
    try:
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", key, "-out", cert, "-days", "30",
                        "-subj", "/CN=127.0.0.1", "-addext", "subjectAltName=IP:127.0.0.1,DNS:localhost"], check=True, capture_output=True)
    except (OSError, subprocess.CalledProcessError) as e:
        print("no TLS (openssl failed: %s)" % e, flush=True)
        return None
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(cert, key)
    print("TLS on the same port, certificate: " + cert, flush=True)
    return ctx


def main():
    if len(sys.argv) < 2:
        sys.exit("usage: server.py PORT [DATA_FILE]")
    port = int(sys.argv[1])
    data_file = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "data.json")
    with open(data_file, encoding="utf-8") as f:
        DATA.update(json.load(f))
    for t in DATA.get("m42", {}).get("tickets", []):   # tickets of the data file join the in-memory store
        STATE["m42"]["tickets"][t["id"].lower()] = copy.deepcopy(dict(t, journal=t.get("journal", []), workingTimes=[]))
    STATE["m42"]["seq"] = len(STATE["m42"]["tickets"])
    STATE["m42"]["apiTokens"] = copy.deepcopy(DATA.get("m42", {}).get("apiTokens", []))
    sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
    ThreadingHTTPServer.request_queue_size = 64   # many short connections: the clients open one per request
    srv = TlsOrPlainServer(("127.0.0.1", port), Handler, bind_and_activate=False)
    srv.server_bind()        # a port in use ends here, before the running server's certificate is replaced
    srv.tls = make_cert(port)   # before the port opens: the certificate is there once it accepts
    srv.server_activate()
    srv.daemon_threads = True
    print("stand-in listening on http://127.0.0.1:%d" % port, flush=True)
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
