#!/bin/sh
# Makes build3.log: what "make -w" with a sub-make in lib/ wrote (stdout and stderr) in a UTF-8 locale, with the
# machine's gcc 12.2.0 (Debian 12.2.0-14) and GNU Make 4.3; the folder make/ is shown as /home/user/fw.
cd "$(dirname "$0")/make"
LANG=C.UTF-8 LC_ALL=C.UTF-8 make -w 2>&1 | sed "s|$(pwd)|/home/user/fw|g" > ../build3.log
rm -f main.o lib/util.o
