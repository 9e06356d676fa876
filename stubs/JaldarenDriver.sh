#!/bin/sh
# Stand-in for JaldarenDriver.exe, the Jaldaren driver installer that DriverManager starts from Resources/
# ("install --no-telemetry" or "remove"; the tests put this file there under that name). It keeps the
# machine's driver state as files in $JALDAREN_DRIVER_STATE (default: driver-state beside this file), which
# the tests' IDriverStatusProbe stand-in reads in place of the registry marker and the device nodes:
#   installed  the install marker (Installed = 1), holding the driver version
#   device     the ROOT\JaldarenV2 device node, started
#   legacy     the legacy ROOT\JaldaRen device node ("remove" takes it away too)
#   denied     the installer runs without administrator rights
# Exit codes: 0 done; 2 nothing to remove; 5 access denied; 87 bad arguments. Linux exit codes are 8-bit,
# so the installer's 1223 (cancelled) and 3010 (restart required) cannot be returned from here.
state=${JALDAREN_DRIVER_STATE:-$(dirname "$0")/driver-state}
mkdir -p "$state" || exit 5
case "$1 $2" in
"install " | "install --no-telemetry")
    [ -e "$state/denied" ] && exit 5
    echo "2.0.0.1" > "$state/installed" && : > "$state/device"
    exit 0 ;;
"remove ")
    [ -e "$state/denied" ] && exit 5
    [ -e "$state/installed" ] || [ -e "$state/legacy" ] || exit 2
    rm -f "$state/installed" "$state/device" "$state/legacy"
    exit 0 ;;
esac
exit 87
