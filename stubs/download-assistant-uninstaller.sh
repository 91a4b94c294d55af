#!/bin/sh
# Stand-in for the Download Assistant's own uninstaller (Uninstaller\Uninstall Cytador Download
# Assistant.exe in its folder), which is outside code. The tests put it in place. With
# --mode unattended it removes the Download Assistant's folder, the working directory that
# SDAInstallation.Uninstall starts it in, and exits 0; other arguments change nothing.
[ "$1" = "--mode" ] && [ "$2" = "unattended" ] || exit 1
rm -rf "$(pwd)"
