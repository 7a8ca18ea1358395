#!/bin/sh
# Starts the MetaTrader 5 stand-ins (see Program.cs): two terminals with the EA loop, each with a
# few quotes - login 5001 "Alpha Markets" (USD, chart EURUSD,H1 in focus) and login 6002
# "Beta FX" (EUR) - for as long as this script runs (Ctrl+C closes them). CybeNo finds the user32
# stand-in with LD_LIBRARY_PATH=stubs/user32 (or libuser32.so beside CybeNo.exe).
# Change what they see with: stubs/mt5/bin/Debug/net10.0/mt5stub chart|blur|price|stop ...
set -e
D=$(cd "$(dirname "$0")" && pwd)
S="$D/bin/Debug/net10.0/mt5stub"
[ -x "$S" ] || dotnet build "$D" -v q -nologo
"$S" start 5001 "Alpha Markets" --chart EURUSD H1 &
"$S" start 6002 "Beta FX" --ccy EUR --balance 8000 &
trap '"$S" stop 5001; "$S" stop 6002' INT TERM
sleep 1
"$S" price 5001 EURUSD 1.08500 1.08510; "$S" price 5001 XAUUSD 2350.10 2350.40; "$S" price 5001 GBPUSD 1.27100 1.27115
"$S" price 6002 EURUSD 1.08502 1.08513; "$S" price 6002 XAUUSD 2350.20 2350.55; "$S" price 6002 GBPUSD.r 1.27098 1.27112
wait
