#!/usr/bin/env bash
# Installs Mono and CUPS, starts cupsd and adds the cups-pdf queue PDFFilePrint that the App.config files name.
set -e
export DEBIAN_FRONTEND=noninteractive
apt-get update
apt-get install -y mono-complete libgdiplus cups cups-client printer-driver-cups-pdf
running() { lpstat -r 2>/dev/null | grep -qx "scheduler is running"; }
running || cupsd
until running; do sleep 1; done
lpadmin -p PDFFilePrint -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
