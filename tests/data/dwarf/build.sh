#!/bin/sh
# Builds the DWARF test files from sample.c, and arm-util.elf from util.c with the compile directory /src/ (Debian 12: gcc-arm-none-eabi 12.2, gcc 12.2 on aarch64). Run in this folder.
set -e
ARM="arm-none-eabi-gcc -mcpu=cortex-m4 -mthumb -O1 -nostdlib -Wl,-e,main -Wl,--build-id=none -fno-asynchronous-unwind-tables -fno-ident -fdebug-prefix-map=$(pwd)=/src"
$ARM -gdwarf-4 -o arm-dwarf4.elf sample.c
$ARM -gdwarf-5 -o arm-dwarf5.elf sample.c
gcc -O1 -gdwarf-5 -nostdlib -static -Wl,-e,main -Wl,--build-id=none -Wl,-z,max-page-size=4096 -Wl,-z,noseparate-code -fno-asynchronous-unwind-tables -fno-ident -fdebug-prefix-map=$(pwd)=/src -o a64-dwarf5.elf sample.c
$ARM -fdebug-prefix-map=$(pwd)=/src/ -gdwarf-4 -o arm-util.elf util.c
