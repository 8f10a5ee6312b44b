#!/bin/bash
# Builds the program, its tests and the stand-ins of stubs/ (Windows API libraries, directory and WMI assemblies).
set -e
cd "$(dirname "$0")"
mkdir -p build/native build/stubs
gcc -shared -fPIC -O2 -o build/native/libwtsapi32.so stubs/winapi.c
for library in netapi32 credui advapi32 mpr kernel32; do
    cp build/native/libwtsapi32.so build/native/lib$library.so
done
mcs -nologo -target:library -out:build/stubs/System.Management.dll stubs/System.Management.cs
mcs -nologo -target:library -r:System.Core -out:build/stubs/System.DirectoryServices.AccountManagement.dll stubs/System.DirectoryServices.AccountManagement.cs
dotnet build -nologo -v q tests/RDSSessionManager.Tests.csproj
