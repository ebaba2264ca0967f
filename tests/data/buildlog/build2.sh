#!/bin/sh
# Makes build2.log as a "make" run would show it: the directory line, then per file the command line and what
# arm-none-eabi-g++/-gcc 12.2.1 (package gcc-arm-none-eabi 15:12.2.rel1-1) wrote to stderr.
cd "$(dirname "$0")"
echo "make[1]: Entering directory '/home/user/fw'" > build2.log
for CMD in "arm-none-eabi-g++ -mcpu=cortex-m4 -mthumb -fdiagnostics-color=never -c src/tmpl.cpp -o tmpl.o" \
           "arm-none-eabi-gcc -mcpu=cortex-m4 -mthumb -fdiagnostics-color=never -c src/fatal.c -o fatal.o"; do
  echo "$CMD" >> build2.log
  $CMD 2>> build2.log
done
rm -f tmpl.o fatal.o
