#!/bin/bash
# Sets up the printer stand-in: installs the capture backend into CUPS, starts cupsd if it is not
# running, and adds the queues Kitchen, Bar and Receipt (the default). Each queue saves its jobs
# under the folder given as the argument: <folder>/Kitchen, <folder>/Bar, <folder>/Receipt.
set -e
root="${1:?usage: setup-printers.sh CAPTURE_FOLDER}"
here="$(cd "$(dirname "$0")" && pwd)"
install -m 0700 "$here/capture-backend" /usr/lib/cups/backend/capture
if ! lpstat -r 2>/dev/null | grep -q "is running"; then
    cupsd
fi
for _ in $(seq 1 50); do
    lpstat -r 2>/dev/null | grep -q "is running" && break
    sleep 0.2
done
for queue in Kitchen Bar Receipt; do
    mkdir -p "$root/$queue"
    chmod 0777 "$root/$queue"
    lpadmin -p "$queue" -E -v "capture:$root/$queue"
done
lpoptions -d Receipt > /dev/null
echo "Printer stand-in ready: queues Kitchen, Bar, Receipt (default) capture into $root"
