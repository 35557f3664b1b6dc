#!/usr/bin/env python3
# Stand-in for an MSDE (SQL Server 2000 Desktop Engine) instance, for the launcher off Windows.
# As Setup\MSDE\setup.exe INSTANCENAME="X" SAPWD="pw" SECURITYMODE=SQL it installs instance X: its data folder and
# its keys in Mono's registry. As the service MSSQL$X (one argument: the data folder) it answers TDS on 127.0.0.1
# and the SQL Browser on UDP 127.0.0.1:1434, logs sa in and does sp_attach_db.
import json, os, re, socket, struct, sys, threading
from xml.sax.saxutils import escape

COLLATION = b'\x09\x04\xd0\x00\x34'


def load(root):
	with open(os.path.join(root, 'msde.json')) as f:
		return json.load(f)


def save(root, state):
	with open(os.path.join(root, 'msde.json'), 'w') as f:
		json.dump(state, f)


def register(key, values):
	folder = os.path.join(os.environ.get('MONO_REGISTRY_PATH', '/etc/mono/registry'), 'LocalMachine', *key.lower().split('\\'))
	os.makedirs(folder, exist_ok=True)
	with open(os.path.join(folder, 'values.xml'), 'w') as f:
		f.write('<values>%s</values>' % ''.join('<value name="%s" type="string">%s</value>' % (n, escape(v)) for n, v in values.items()))


def setup(args):
	name = args['INSTANCENAME']
	root = os.path.join(os.environ.get('MSDE_ROOT', '/var/lib/msde'), 'MSSQL$' + name)
	os.makedirs(os.path.join(root, 'Data'), exist_ok=True)
	save(root, {'instance': name, 'sapwd': args['SAPWD'], 'databases': {}})
	register('SOFTWARE\\Microsoft\\Microsoft SQL Server\\%s\\Setup' % name, {'SQLDataRoot': root})
	register('SYSTEM\\CurrentControlSet\\Services\\MSSQL$' + name, {'DisplayName': 'MSSQL$' + name, 'ImagePath': os.path.abspath(sys.argv[0]) + ' ' + root})


def text(s, size='B'):
	return struct.pack('<' + size, len(s)) + s.encode('utf-16-le')


def token(kind, body):
	return bytes([kind]) + struct.pack('<H', len(body)) + body


def done(status):
	return b'\xfd' + struct.pack('<HHQ', status, 0, 0)


def error(number, message):
	return token(0xAA, struct.pack('<iBB', number, 1, 16) + text(message, 'H') + text(socket.gethostname()) + text('') + struct.pack('<i', 1)) + done(2)


def find(path):
	# Windows paths: backslashes are folders, names match without regard to case
	found = '/'
	for part in filter(None, path.replace('\\', '/').split('/')):
		names = [n for n in os.listdir(found) if n.lower() == part.lower()] if os.path.isdir(found) else []
		if not names:
			return None
		found = os.path.join(found, names[0])
	return found


def attach(root, state, args):
	database = args.get('dbname', '')
	if database.lower() in map(str.lower, state['databases']):
		return error(1801, "Database '%s' already exists." % database)
	files = [args[k] for k in sorted(args) if k.startswith('filename')]
	for name in files:
		if not find(name):
			return error(5120, 'Unable to open the physical file "%s".' % name)
	state['databases'][database] = [find(name) for name in files]
	save(root, state)
	return done(0)


def answer(kind, data, root):
	state = load(root)
	if kind == 0x12:  # PRELOGIN: VERSION 8.00.194, ENCRYPTION not supported, INSTOPT
		return bytes([0, 0, 16, 0, 6, 1, 0, 22, 0, 1, 2, 0, 23, 0, 1, 0xFF, 8, 0, 0, 194, 0, 0, 2, 0])
	if kind == 0x10:  # LOGIN7
		def field(at):
			offset, count = struct.unpack_from('<HH', data, at)
			return data[offset:offset + 2 * count]
		user = field(40).decode('utf-16-le')
		password = bytes((b ^ 0xA5) << 4 & 0xF0 | (b ^ 0xA5) >> 4 for b in field(44)).decode('utf-16-le')
		if user.lower() != 'sa' or password != state['sapwd']:
			return error(18456, "Login failed for user '%s'." % user)
		return token(0xE3, b'\x07\x05' + COLLATION + b'\x00') + token(0xAD, b'\x01' + struct.pack('>I', 0x74000004) + text('Microsoft SQL Server') + bytes([8, 0, 0, 194])) + done(0)
	values = []
	if kind == 3 and data[struct.unpack_from('<I', data)[0]:][:4] == b'\xff\xff\x0a\x00':  # RPC sp_executesql
		at = struct.unpack_from('<I', data)[0] + 6
		while at < len(data):
			name = data[at + 1:at + 1 + 2 * data[at]].decode('utf-16-le')
			at += 10 + 2 * data[at]  # name, status, NVARCHAR with its max length and collation
			size = struct.unpack_from('<H', data, at)[0]
			values.append((name, data[at + 2:at + 2 + size].decode('utf-16-le')))
			at += 2 + size
	statement = values[0][1] if values else ''
	match = re.match(r'\s*EXEC\s+sp_attach_db\s(.*)', statement, re.I | re.S)
	if not match:
		return error(2812, "Could not find stored procedure '%s'." % statement)
	parameters = dict(values[2:])
	return attach(root, state, {k.lower(): parameters.get(v, literal) for k, v, literal in re.findall(r"@(\w+)\s*=\s*(?:(@\w+)|N?'([^']*)')", match.group(1))})


def session(conn, root):
	try:
		stream = conn.makefile('rb')
		while True:
			data = b''
			head = b'\0\0'
			while not head[1] & 1:
				head = stream.read(8)
				if len(head) < 8:
					return
				data += stream.read(struct.unpack('>H', head[2:4])[0] - 8)
			reply = answer(head[0], data, root)
			conn.sendall(struct.pack('>BBHHBB', 4, 1, len(reply) + 8, 0, 1, 0) + reply)
	finally:
		conn.close()


def browser(udp, name, port):
	while True:
		data, peer = udp.recvfrom(1024)
		if data[:1] == b'\x04' and data[1:].rstrip(b'\0').decode().lower() == name.lower():
			reply = ('ServerName;%s;InstanceName;%s;IsClustered;No;Version;8.00.194;tcp;%d;;' % (socket.gethostname(), name, port)).encode()
			udp.sendto(b'\x05' + struct.pack('<H', len(reply)) + reply, peer)


def service(root):
	null = os.open(os.devnull, os.O_RDWR)
	for fd in (0, 1, 2):
		os.dup2(null, fd)
	tcp = socket.socket()
	tcp.bind(('127.0.0.1', 0))
	tcp.listen(5)
	udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
	udp.bind(('127.0.0.1', 1434))
	threading.Thread(target=browser, args=(udp, load(root)['instance'], tcp.getsockname()[1]), daemon=True).start()
	while True:
		threading.Thread(target=session, args=(tcp.accept()[0], root), daemon=True).start()


if len(sys.argv) == 2 and '=' not in sys.argv[1]:
	service(sys.argv[1])
else:
	setup(dict(arg.split('=', 1) for arg in sys.argv[1:]))
