#!/bin/bash
# Stand-in for the modem line and the POSIX computer behind it, not a real host.
# posix-host.sh LINK HOME USER PASSWORD: socat makes the pty LINK that PosixSession opens as its serial port,
# and runs this script again behind it as the login host, on a cooked serial console (CR becomes LF).
if [ -z "$POSIX_HOST_HOME" ]; then
    export POSIX_HOST_HOME="$2" POSIX_HOST_USER="$3" POSIX_HOST_PASSWORD="$4"
    exec socat PTY,link="$1",raw,echo=0,wait-slave EXEC:"$0",pty,setsid,ctty,echo=0
fi
cd "$POSIX_HOST_HOME" || exit 1
while true; do
    printf 'login: '
    read -r user || exit 0
    [ -z "$user" ] && continue
    printf 'Password: '
    read -r password || exit 0
    if [ "$user" != "$POSIX_HOST_USER" ] || [ "$password" != "$POSIX_HOST_PASSWORD" ]; then
        echo 'Login incorrect'
        continue
    fi
    line=
    while [ "$line" != exit ]; do
        # one prompt once the lines that came together are done, as CR LF gives two
        read -r -t 0.2 line || { printf '$ '; read -r line || exit 0; }
        case "$line" in
            broadcast\ *) echo "${line#broadcast }" >> broadcast.log ;;
            exit) ;;
            *) eval "$line" ;;
        esac
    done
    echo 'NO CARRIER'
done
