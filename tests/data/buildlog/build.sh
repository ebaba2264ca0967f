#!/bin/sh
# Makes build.log: the command line, then what arm-none-eabi-gcc 12.2.1 (Debian/Ubuntu package
# gcc-arm-none-eabi 15:12.2.rel1-1) wrote to stderr.
cd "$(dirname "$0")"
CMD="arm-none-eabi-gcc -mcpu=cortex-m4 -mthumb -Wall -fdiagnostics-color=never -Iinc -c src/main.c -o main.o"
echo "$CMD" > build.log
$CMD 2>> build.log
rm -f main.o
