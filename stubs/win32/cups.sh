#!/bin/sh
# Sets up CUPS as the print host for running the program off Windows (run as root; safe to run
# again): installs cups and cups-pdf when missing, starts cupsd when it is not running, and adds
# two local, unshared queues when absent:
#   PDF       cups-pdf, writes PDF files
#   POS-80mm  raw receipt queue (a thermal-looking name): each job's bytes, unchanged, replace
#             the file $RECEIPT
set -e
RECEIPT=/var/spool/brarovo/POS-80mm.bin
BACKEND=/usr/lib/cups/backend/rawfile
export LC_ALL=C DEBIAN_FRONTEND=noninteractive

missing=""
for p in cups printer-driver-cups-pdf; do
  dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q 'ok installed' || missing="$missing $p"
done
if [ -n "$missing" ]; then
  apt-get install -y $missing || { apt-get update && apt-get install -y $missing; }
fi

# CUPS runs no filter and no backend for a raw job on a file: device, so nothing would be
# written. This backend copies the job to the file named in its URI (rawfile:/path) instead.
if [ ! -x "$BACKEND" ]; then
  cat > "$BACKEND" <<'EOF'
#!/bin/sh
# CUPS backend: writes each job's bytes unchanged to the file of the device URI rawfile:/path.
[ $# -eq 0 ] && { echo 'file rawfile "Unknown" "Raw bytes to a file"'; exit 0; }
f=${DEVICE_URI#rawfile:}
if [ $# -ge 6 ]; then cat "$6"; else cat; fi > "$f.tmp" || exit 1
chmod 644 "$f.tmp" && mv -f "$f.tmp" "$f"
EOF
  # Mode 0700: CUPS runs the backend as root.
  chmod 700 "$BACKEND"
fi

running() { lpstat -r 2>/dev/null | grep -q 'is running'; }
if ! running; then
  mkdir -p /run/cups
  cupsd
  i=0; while ! running && [ $i -lt 50 ]; do sleep 0.2; i=$((i + 1)); done
  running || { echo "cups.sh: cupsd did not start" >&2; exit 1; }
fi

if ! lpstat -pPDF >/dev/null 2>&1; then
  lpadmin -p PDF -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd -o printer-is-shared=false
fi
if ! lpstat -pPOS-80mm >/dev/null 2>&1; then
  mkdir -p "$(dirname "$RECEIPT")"
  # No PPD: a raw queue.
  lpadmin -p POS-80mm -E -v "rawfile:$RECEIPT" -o printer-is-shared=false
fi
# Never leave jobs held.
cupsenable PDF POS-80mm
cupsaccept PDF POS-80mm

out=$(sed -n 's/^Out[[:space:]]\{1,\}//p' /etc/cups/cups-pdf.conf | tail -n 1)
echo "Receipt queue POS-80mm writes to: $RECEIPT"
echo "PDF queue writes to: ${out:-/var/spool/cups-pdf/\${USER\}} (cups-pdf.conf Out; \${HOME} is the submitting user's home from passwd, not \$HOME: /root/PDF for root)"
