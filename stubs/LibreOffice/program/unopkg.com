#!/bin/sh
# Stand-in for LibreOffice's program/unopkg.com on Windows: hands its arguments on to Debian's real unopkg,
# with --shared when run as root (unopkg refuses root without it).
if [ "$(id -u)" = 0 ]; then exec unopkg "$@" --shared; else exec unopkg "$@"; fi
