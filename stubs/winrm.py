#!/usr/bin/env python3
"""Stand-in for the WinRM service (WS-Management over HTTP, port 5985) of the emulated Remote Desktop
Session Host that the data file named by RDS_DATA describes (see stubs/localhost.tsv): Identify, and
WS-Enumeration (Enumerate, Pull) of WQL "SELECT <props> FROM <class> [WHERE <prop>='<value>']"
answered from the data's wmi records. When the data names an account, every request must carry
it as HTTP Basic credentials (DOMAIN\\user:password), else 401."""
import base64, os, re, uuid
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

SOAP = 'http://www.w3.org/2003/05/soap-envelope'
ENUM = 'http://schemas.xmlsoap.org/ws/2004/09/enumeration'
WSMAN = 'http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd'
ENVELOPE = ('<s:Envelope xmlns:s="%s" xmlns:n="%s" xmlns:w="%s" '
            'xmlns:wsmid="http://schemas.dmtf.org/wbem/wsman/identity/1/wsmanidentity.xsd">'
            '<s:Header/><s:Body>%%s</s:Body></s:Envelope>' % (SOAP, ENUM, WSMAN))
QUERY = re.compile(r"SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'([^']*)')?\s*$", re.I)
contexts = {}


def records(kind):
    with open(os.environ['RDS_DATA']) as data:
        rows = [line.rstrip('\r\n').split('\t') for line in data if not line.startswith('#')]
    return [row[1:] for row in rows if row[0] == kind]


def escape(text):
    return text.replace('&', '&amp;').replace('<', '&lt;').replace('>', '&gt;')


def select(query):
    match = QUERY.match(query.strip())
    if not match:
        raise ValueError('unsupported query: ' + query)
    names, wmi_class, where, value = match.groups()
    items = []
    for row in records('wmi'):
        if row[0].lower() != wmi_class.lower():
            continue
        properties = dict(pair.split('=', 1) for pair in row[1:])
        if where and properties.get(where) != value:
            continue
        wanted = properties if names.strip() == '*' else {n.strip(): properties.get(n.strip(), '') for n in names.split(',')}
        items.append('<w:XmlFragment>%s</w:XmlFragment>' % ''.join(
            '<%s>%s</%s>' % (name, escape(text), name) for name, text in wanted.items()))
    return items


class WinRM(BaseHTTPRequestHandler):
    def answer(self, status, body, headers=()):
        payload = body.encode()
        self.send_response(status)
        for header in headers:
            self.send_header(*header)
        self.send_header('Content-Type', 'application/soap+xml;charset=UTF-8')
        self.send_header('Content-Length', str(len(payload)))
        self.end_headers()
        self.wfile.write(payload)

    def do_POST(self):
        request = self.rfile.read(int(self.headers.get('Content-Length', 0)))
        account = (records('account') or [['-']])[0][0]
        given = self.headers.get('Authorization', '')
        if account not in ('', '-') and given != 'Basic ' + base64.b64encode(account.encode()).decode():
            return self.answer(401, '', [('WWW-Authenticate', 'Basic realm="WSMAN"')])
        body = ET.fromstring(request).find('{%s}Body' % SOAP)
        try:
            self.answer(200, ENVELOPE % self.operation(body))
        except (ValueError, KeyError) as error:
            fault = ('<s:Fault><s:Code><s:Value>s:Sender</s:Value></s:Code><s:Reason><s:Text xml:lang="en-US">%s'
                     '</s:Text></s:Reason></s:Fault>') % escape(str(error))
            self.answer(500, ENVELOPE % fault)

    def operation(self, body):
        if body.find('{http://schemas.dmtf.org/wbem/wsman/identity/1/wsmanidentity.xsd}Identify') is not None:
            return ('<wsmid:IdentifyResponse><wsmid:ProtocolVersion>http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd'
                    '</wsmid:ProtocolVersion><wsmid:ProductVendor>RDSSessionManager stand-in</wsmid:ProductVendor>'
                    '</wsmid:IdentifyResponse>')
        enumerate_ = body.find('{%s}Enumerate' % ENUM)
        if enumerate_ is not None:
            context = str(uuid.uuid4())
            contexts[context] = select(enumerate_.find('{%s}Filter' % WSMAN).text or '')
            return '<n:EnumerateResponse><n:EnumerationContext>%s</n:EnumerationContext></n:EnumerateResponse>' % context
        pull = body.find('{%s}Pull' % ENUM)
        if pull is None:
            raise ValueError('unsupported operation')
        context = pull.find('{%s}EnumerationContext' % ENUM).text
        count = int(pull.findtext('{%s}MaxElements' % ENUM) or 1)
        items, contexts[context] = contexts[context][:count], contexts[context][count:]
        done = not contexts[context]
        if done:
            del contexts[context]
        return '<n:PullResponse>%s<n:Items>%s</n:Items>%s</n:PullResponse>' % (
            '' if done else '<n:EnumerationContext>%s</n:EnumerationContext>' % context,
            ''.join(items), '<n:EndOfSequence/>' if done else '')

    def log_message(self, *args):
        pass


if __name__ == '__main__':
    ThreadingHTTPServer(('127.0.0.1', 5985), WinRM).serve_forever()
