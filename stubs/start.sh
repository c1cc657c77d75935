#!/usr/bin/env bash
# Starts Velnodex here: the stand-in update server (update_server.py, serving stubs/updates) on a free
# port, then the built Velnodex.exe under Mono with that server as its HTTP proxy. Arguments are passed
# on to Velnodex (such as --config="FILE"); the server is stopped when Velnodex ends.
here=$(cd "$(dirname "$0")" && pwd)
coproc SERVER { exec python3 "$here/update_server.py" "$here/updates"; }
read -r port <&"${SERVER[0]}"
http_proxy=http://127.0.0.1:$port MONO_IOMAP=all mono "$here/../src/bin/Debug/net48/Velnodex.exe" "$@"
status=$?
kill "$SERVER_PID"
exit $status
