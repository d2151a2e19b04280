#!/usr/bin/env python3
# Stand-in for the external sxp_flash_burn tool: reads the .mcs (Intel HEX) file it is given and prints what it burns.
import sys


def main():
    if len(sys.argv) != 2:
        print("usage: sxp_flash_burn.exe <file.mcs>", file=sys.stderr)
        return 2
    name = sys.argv[1]
    records = count = upper = 0
    first = last = None
    print("Burning " + name)
    with open(name) as mcs:
        for number, line in enumerate(mcs, 1):
            line = line.strip()
            if not line:
                continue
            try:
                raw = bytes.fromhex(line[1:])
            except ValueError:
                raw = b""
            if line[0] != ":" or len(raw) < 5 or len(raw) != raw[0] + 5:
                print("%s: line %d is not an Intel HEX record" % (name, number), file=sys.stderr)
                return 1
            if sum(raw) & 0xFF:
                print("%s: line %d has a bad checksum" % (name, number), file=sys.stderr)
                return 1
            data = raw[4:-1]
            if raw[3] == 0:
                address = upper + (raw[1] << 8 | raw[2])
                records += 1
                count += len(data)
                first = address if first is None else min(first, address)
                last = max(last or 0, address + len(data) - 1)
            elif raw[3] == 2:
                upper = (data[0] << 8 | data[1]) << 4
            elif raw[3] == 4:
                upper = (data[0] << 8 | data[1]) << 16
    if records == 0:
        print(name + ": no data to burn", file=sys.stderr)
        return 1
    print("Burned %d records, %d bytes at 0x%08X-0x%08X" % (records, count, first, last))
    return 0


if __name__ == "__main__":
    sys.exit(main())
