#!/usr/bin/env bash
# Stand-in for the RS232 device (not the real device): a virtual serial cable made by socat.
# One end is a pty linked at the PortName of src/App.config, where PortServer opens it;
# the other end is this script's standard input and output: what clients send shows up
# here, and each line typed here goes out to the clients.
config="$(dirname "$0")/../src/App.config"
port=$(sed -n 's/.*key="PortName" value="\([^"]*\)".*/\1/p' "$config")
exec socat pty,link="$port",raw,echo=0 stdio
