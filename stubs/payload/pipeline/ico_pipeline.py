#!/usr/bin/env python3
"""Stand-in of the recompile pipeline that Setup runs (the PS3 recompiler and the Visual Studio
build are not here). It takes every argument Setup passes, checks the inputs as the pipeline must,
reports its 11 steps with Setup's @@ lines, and lays out an installation: install.json, ico.exe (a
stand-in game that adds a line to ico.log in its folder when started), the game data copied or
linked, and a build/ folder of intermediates, which Setup removes."""
import argparse
import json
import os
import shutil
import sys
import time

STEPS = ["Checking the inputs", "Decrypting ICO.self", "Reading the ELF", "Recompiling the PPU code",
         "Recompiling the audio codec", "Generating the sources", "Configuring the build",
         "Copying the port sources", "Installing the game data", "Compiling", "Installing"]


def step(i):
    print(f"@@STEP {i}/{len(STEPS)} {STEPS[i - 1]}", flush=True)


def fail(reason):
    print(f"@@ERROR {reason}", flush=True)
    sys.exit(1)


def main():
    p = argparse.ArgumentParser()
    for name in ("game-dir", "dev-flash", "install", "ps3recomp", "port", "python", "vs", "version"):
        p.add_argument("--" + name, required=True)
    p.add_argument("--link-mode", choices=("copy", "junction"), required=True)
    p.add_argument("--simd", choices=("avx2", "sse41"), required=True)
    source = p.add_mutually_exclusive_group(required=True)
    source.add_argument("--rpcs3")
    source.add_argument("--elf")
    a = p.parse_args()

    step(1)
    usrdir = os.path.join(a.game_dir, "USRDIR")
    if not os.path.isfile(os.path.join(usrdir, "ICO", "ico.psarc")):
        fail(f"{a.game_dir} holds no USRDIR/ICO/ico.psarc")
    flash = a.dev_flash
    if os.path.isdir(os.path.join(flash, "dev_flash")):
        flash = os.path.join(flash, "dev_flash")
    if not os.path.isfile(os.path.join(flash, "sys", "external", "flashATRAC.pic")):
        fail(f"{a.dev_flash} holds no sys/external/flashATRAC.pic")

    step(2)
    if a.rpcs3 is not None and not os.path.isfile(a.rpcs3):
        fail(f"{a.rpcs3} was not found")
    step(3)
    if a.elf is not None:
        with open(a.elf, "rb") as f:
            if f.read(4) != b"\x7fELF":
                fail(f"{a.elf} is not a decrypted ELF file")

    build = os.path.join(a.install, "build")
    os.makedirs(build, exist_ok=True)
    for i in range(4, 9):
        step(i)
        with open(os.path.join(build, "steps.log"), "a") as f:
            f.write(STEPS[i - 1] + "\n")

    step(9)
    data = os.path.join(a.install, "USRDIR")
    if os.path.islink(data):
        os.remove(data)
    elif os.path.isdir(data):
        shutil.rmtree(data)
    if a.link_mode == "copy":
        shutil.copytree(usrdir, data)
    else:
        os.symlink(usrdir, data, target_is_directory=True)
        print("@@WARN The game data is linked, not copied: keep the game dump where it is.", flush=True)

    step(10)
    for pct in range(0, 101, 5):
        print(f"@@PROGRESS {pct}", flush=True)
        time.sleep(0.1)

    step(11)
    exe = os.path.join(a.install, "ico.exe")
    with open(exe, "w") as f:
        f.write('#!/bin/sh\n# Stand-in game.\necho "ICO started $*" >> "$(dirname "$0")/ico.log"\n')
    os.chmod(exe, 0o755)
    with open(os.path.join(a.install, "install.json"), "w") as f:
        json.dump(vars(a), f, indent=2)
    print("Installed in " + a.install, flush=True)


if __name__ == "__main__":
    main()
