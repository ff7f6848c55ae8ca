#!/bin/sh
# Printer stand-in, not a real printer: a CUPS queue "PDF" (cups-pdf) that prints to a PDF file
# in ~/PDF/ of the user who prints. Starts cupsd if it isn't running, adds the queue and makes
# it the default, so print preview and Print… work. Run it as root (sudo).
pgrep -x cupsd >/dev/null || cupsd
for i in 1 2 3 4 5 6 7 8 9 10; do lpstat -r >/dev/null 2>&1 && break; sleep 1; done
lpadmin -p PDF -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd -E
lpoptions -d PDF >/dev/null
