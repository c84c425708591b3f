"""Stand-in for the bundled WeChat companion, a host program that can't be had here.

Each start appends its mode to companion.log beside this file. --serve and --background record
their process id in companion.pid and wait until stopped; --stop ends that process, removes the
file and exits 0, or exits 1 where none is running.
"""
import os
import signal
import sys

here = os.path.dirname(os.path.abspath(__file__))
pid_file = os.path.join(here, "companion.pid")
mode = sys.argv[1] if len(sys.argv) > 1 else ""
with open(os.path.join(here, "companion.log"), "a") as log:
    log.write(mode + "\n")

if mode == "--stop":
    try:
        with open(pid_file) as f:
            pid = int(f.read())
        os.remove(pid_file)
        os.kill(pid, signal.SIGTERM)
    except (OSError, ValueError):
        sys.exit(1)
    sys.exit(0)

with open(pid_file, "w") as f:
    f.write(str(os.getpid()))
while True:
    signal.pause()
