#!/bin/bash
# Starts RDSSessionManager, or the program given (the tests), under Mono against the stand-ins of stubs/:
# a work copy of the data of the emulated server "localhost" (stubs/localhost.tsv, or RDS_DATA_FILE),
# its WinRM on port 5985, the Windows API libraries and the directory and WMI assemblies.
# The program runs in work/, where SessionManager.log is written; the WinRM stand-in stops with it.
cd "$(dirname "$0")"
export RDS_DATA_FILE="$(realpath "${RDS_DATA_FILE:-stubs/localhost.tsv}")"
export RDS_DATA="$PWD/work/localhost.tsv"
export LD_LIBRARY_PATH="$PWD/build/native${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export MONO_PATH="$PWD/build/stubs"
export MONO_IOMAP=all
program="$(realpath "${1:-bin/Debug/net48/RDSSessionManager.exe}")"
mkdir -p work
cp "$RDS_DATA_FILE" "$RDS_DATA"
python3 stubs/winrm.py &
winrm=$!
trap 'kill $winrm' EXIT
for attempt in $(seq 50); do
    (exec 3<>/dev/tcp/localhost/5985) 2>/dev/null && break
    sleep 0.1
done
cd work && mono "$program"
