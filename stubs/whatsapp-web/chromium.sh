#!/bin/sh
# Launcher for WhatsApp:BrowserPath: Debian's chromium run as root (--no-sandbox) and kept off the
# network it would otherwise call at start, with the engine's own arguments passed on.
exec /usr/bin/chromium --no-sandbox --disable-background-networking --disable-component-update --disable-sync --disable-gpu "$@"
