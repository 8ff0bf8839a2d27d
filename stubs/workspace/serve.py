# Stand-in for the online PulmoSight workspace's server: serves this folder over HTTPS on a free
# loopback port and prints the port. Usage: serve.py DIR, where DIR holds cert.pem and key.pem.
import functools, http.server, os, ssl, sys

here = os.path.dirname(os.path.abspath(__file__))
server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), functools.partial(http.server.SimpleHTTPRequestHandler, directory=here))
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(os.path.join(sys.argv[1], "cert.pem"), os.path.join(sys.argv[1], "key.pem"))
server.socket = context.wrap_socket(server.socket, server_side=True)
print(server.server_address[1], flush=True)
server.serve_forever()
