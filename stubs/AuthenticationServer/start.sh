#!/usr/bin/env bash
# Starts the authentication server stand-in on 127.0.0.1:5123 in the background (unless one answers
# there already) and waits until it answers.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
url=http://127.0.0.1:5123
answers() { (exec 3<>/dev/tcp/127.0.0.1/5123) 2>/dev/null; }
if ! answers; then
    dotnet build "$here/AuthenticationServer.csproj" -v q -nologo >/dev/null
    # The server keeps none of this shell's descriptors, so a pipe reading this script's output ends with it.
    (cd "$here" && for fd in $(ls /proc/$BASHPID/fd); do [ "$fd" -gt 2 ] && eval "exec $fd>&-" 2>/dev/null; done
     nohup dotnet bin/Debug/net10.0/AuthenticationServer.dll --urls "$url" --contentRoot "$here" < /dev/null > "${TMPDIR:-/tmp}/authenticationserver.log" 2>&1 &)
    for _ in $(seq 1 60); do
        answers && break
        sleep 1
    done
fi
answers
echo "Authentication server stand-in at $url"
