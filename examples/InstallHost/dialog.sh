#!/bin/sh
# Answers the installer's "Customizing PDS service settings" dialog as a user would, for a display
# with nobody at it (Xvfb): types the path of pds.wsdl and the port, then presses Ok.
# Usage: dialog.sh PATH_TO_PDS_WSDL PORT
W=$(xdotool search --sync --name "Customizing PDS service settings" | head -1)
sleep 1
xdotool windowfocus --sync "$W"
xdotool key --window "$W" ctrl+a
xdotool type --window "$W" --delay 20 "$1"
xdotool key --window "$W" Tab Tab ctrl+a
xdotool type --window "$W" --delay 20 "$2"
xdotool key --window "$W" Return
