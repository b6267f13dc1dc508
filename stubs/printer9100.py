#!/usr/bin/env python3
"""Stand-in for a network printer (raw TCP port 9100), as reached by Tcp9100Channel.

Listens on 127.0.0.1:9100 and writes the bytes of each connection (one print job) to its own
file in a folder (connections that send nothing are only probes). Point a printer at it with
channel `tcp`, target `127.0.0.1`.

    python3 stubs/printer9100.py [folder]        (default folder: printer9100-jobs)
"""
import os
import socketserver
import sys
import time

FOLDER = sys.argv[1] if len(sys.argv) > 1 else "printer9100-jobs"


class Job(socketserver.StreamRequestHandler):
    def handle(self):
        data = self.rfile.read()
        if not data:  # a connection test ("测试连接") sends nothing
            return
        Job.seq += 1
        name = os.path.join(FOLDER, "job-%d-%04d.prn" % (int(time.time()), Job.seq))
        with open(name, "wb") as f:
            f.write(data)
        print("%s  %d bytes" % (name, len(data)), flush=True)


Job.seq = 0

if __name__ == "__main__":
    os.makedirs(FOLDER, exist_ok=True)
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    with socketserver.ThreadingTCPServer(("127.0.0.1", 9100), Job) as server:
        print("printer stand-in on 127.0.0.1:9100, jobs go to " + os.path.abspath(FOLDER), flush=True)
        server.serve_forever()
