#!/usr/bin/env bash
# Starts the DeviceHost with every device on a stand-in: the TCP scale (port 5510, 1.250 kg on the
# platter), the payment terminal's HTTP API (port 5520) and the print spooler library, whose
# printer "GalnoTec-Receipt" writes each receipt into $GALNOTEC_SPOOL_DIR/GalnoTec-Receipt.
set -euo pipefail
cd "$(dirname "$0")/.."
work=${GALNOTEC_STUB_DIR:-/tmp/galnotec-stubs}
export GALNOTEC_SPOOL_DIR=${GALNOTEC_SPOOL_DIR:-$work/spool}
mkdir -p "$work" "$GALNOTEC_SPOOL_DIR/GalnoTec-Receipt"
gcc -shared -fPIC -o "$work/libwinspool.drv.so" stubs/winspool/winspool.c
for project in stubs/TcpScale stubs/PaymentTerminal src/GalnoTec.Hardware.Host; do
    dotnet build "$project" -v quiet -nologo
done
dotnet stubs/TcpScale/bin/Debug/net10.0/TcpScale.dll --port 5510 --load 1.250 &
dotnet stubs/PaymentTerminal/bin/Debug/net10.0/PaymentTerminal.dll --urls http://127.0.0.1:5520 &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
LD_LIBRARY_PATH="$work${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" \
    dotnet src/GalnoTec.Hardware.Host/bin/Debug/net10.0/GalnoTec.Hardware.Host.dll --settings stubs/devicehost.json
