#!/bin/sh
# Stand-in for the shop's receipt printer: starts CUPS if it is not running, adds the raw queue Receipt as the
# default printer, and listens on its device, socket://127.0.0.1:9100, appending what arrives to the file
# $RECEIPT_FILE (default /tmp/receipt-printer.bin).
file=${RECEIPT_FILE:-/tmp/receipt-printer.bin}
pgrep -x cupsd >/dev/null || cupsd
until lpstat -r | grep -q "is running"; do sleep 0.2; done
lpadmin -p Receipt -E -v socket://127.0.0.1:9100 2>/dev/null
lpadmin -d Receipt
touch "$file"
pgrep -f "TCP-LISTEN:9100" >/dev/null || setsid socat TCP-LISTEN:9100,bind=127.0.0.1,fork,reuseaddr "OPEN:$file,creat,append" </dev/null >/dev/null 2>&1 &
