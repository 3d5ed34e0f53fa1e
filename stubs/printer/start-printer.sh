#!/bin/bash
# Stand-in for the printer: Debian's CUPS with a cups-pdf queue named "PDF", made the default printer.
# Every job printed to it lands as a PDF file (cups-pdf's Out folder, ~/PDF, or /var/spool/cups-pdf/ANONYMOUS).
# Needs the packages cups and printer-driver-cups-pdf.
set -e
pgrep -x cupsd >/dev/null || cupsd
for i in 1 2 3 4 5 6 7 8 9 10; do lpstat -r >/dev/null 2>&1 && break; sleep 0.5; done
lpstat -p PDF >/dev/null 2>&1 || lpadmin -p PDF -v cups-pdf:/ -E -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd 2>/dev/null
lpadmin -d PDF
lpstat -d
