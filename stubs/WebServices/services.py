# Stand-in for the game's web services (the game's server, not rebuilt): the host list, host status,
# session status and reputation, and chat upload, in small, on one port of this machine.
#   python3 stubs/WebServices/services.py PORT
# Paths: /host (an announcing host's status; it stays listed until it sends s=-1), /list (the hosts listed),
# /status (session and reputation), /chat (chat uploads, written to standard output).
# Replies are plain text ending in "\nMG-on", numbers in hex, as the game's parser reads them.
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

hosts = {}        # client id -> [address, port, name]
next_id = [1]


def arg(query, key, default=""):
    return query.get(key, [default])[0]


class Services(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        query = parse_qs(url.query, keep_blank_values=True)
        if url.path == "/host":
            reply = self.host(query)
        elif url.path == "/list":
            reply = self.list()
        elif url.path == "/status":
            # The session id: the one asked about, or a new one.
            sid = int(arg(query, "sid", "0") or "0", 16)
            if sid == 0:
                sid, next_id[0] = next_id[0], next_id[0] + 1
            reply = "%d\nMG-on" % sid
        elif url.path == "/chat":
            print("chat from %s: %s" % (self.client_address[0], arg(query, "l")), flush=True)
            reply = "\nMG-on"
        else:
            self.send_error(404)
            return
        data = reply.encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def host(self, query):
        client = int(arg(query, "id", "0") or "0", 16)
        if arg(query, "s") == "-1":
            hosts.pop(client, None)
            return "0\nMG-on"
        if client not in hosts:
            client, next_id[0] = next_id[0], next_id[0] + 1
        address = arg(query, "ip") or self.client_address[0]
        hosts[client] = [address, int(arg(query, "p", "0") or "0", 16), arg(query, "n", "Game")]
        # The client id, then the status numbers: games running, waits (0: the game's defaults), players.
        return "%X %X %s %X\nMG-on" % (client, len(hosts), "0 " * 15, len(hosts))

    def list(self):
        # A line a host: address, port, name, flags, max ping, elo, games, tag line, score, opponent elo, grade,
        # reputation, server id; then the list's statistics.
        lines = ['%s %X "%s" 0 1F4 3E8 0 - - 0 0 0 %X' % (address, port, name.replace('"', "'"), client)
                 for client, (address, port, name) in hosts.items()]
        lines.append("* %X %X %s" % (len(hosts), len(hosts), " ".join(["0"] * 14)))
        return "\n".join(lines) + "\nMG-on"

    def log_message(self, format, *args):
        print("%s %s" % (self.client_address[0], format % args), flush=True)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8080
    print("Web services on port %d" % port, flush=True)
    ThreadingHTTPServer(("", port), Services).serve_forever()
