#!/usr/bin/env bash
# Printer stand-in: a CUPS queue named PDF (Debian's cups-pdf) as the default printer. Every job
# printed to it lands as a PDF file in cups-pdf's output folder (~/PDF of the printing user).
# Starts cupsd first if it is not running.
set -euo pipefail
if ! lpstat -r 2>/dev/null | grep -q "scheduler is running"; then
    cupsd
    until lpstat -r 2>/dev/null | grep -q "scheduler is running"; do sleep 0.2; done
fi
lpadmin -p PDF -v cups-pdf:/ -E -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
lpadmin -d PDF
