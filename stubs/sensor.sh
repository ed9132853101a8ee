#!/usr/bin/env bash
# Stand-in for an infrared thermal sensor: publishes one reading, as a sensor does, to IR/Temp/<macno>.
# Usage: stubs/sensor.sh BROKER MACNO MODEL [SHIFT]   e.g. stubs/sensor.sh 127.0.0.1 A1 iSN-811 "10,-5"
# irdata: col x row integers in tenths of a degree (8x8 for 811, else 32x24) with a warm spot;
# for 811 also the field shift and a 320x240 camera picture made by ImageMagick, base64.
set -euo pipefail
broker=$1 macno=$2 model=$3 shift_hv=${4:-0,0}
if [[ $model == *811* ]]; then col=8 row=8; else col=32 row=24; fi
irdata=$(awk -v c=$col -v r=$row -v seed=$RANDOM 'BEGIN { srand(seed); x = int(rand() * c); y = int(rand() * r)
  for (i = 0; i < c * r; i++) { d = (i % c - x)^2 + (int(i / c) - y)^2
    printf "%s%d", (i ? "," : ""), 250 + int(rand() * 10) + int(100 / (1 + d)) } }')
msg=$(mktemp); trap 'rm -f "$msg"' EXIT
if [[ $model == *811* ]]; then
  image=$(convert -size 320x240 -seed $RANDOM plasma: png:- | base64 -w0)
  printf '{"macno":"%s","model":"%s","irdata":"%s","shift":"%s","image":"%s"}' "$macno" "$model" "$irdata" "$shift_hv" "$image" > "$msg"
else
  printf '{"macno":"%s","model":"%s","irdata":"%s"}' "$macno" "$model" "$irdata" > "$msg"
fi
mosquitto_pub -h "$broker" -t "IR/Temp/$macno" -f "$msg"
