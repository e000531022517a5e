#!/usr/bin/env bash
# Stands in for the git host behind the settings' Repository: makes a local bare repository at REPO
# (libgit2's local transport serves it) from the content in FOLDER, one commit on BRANCH, with each file
# under updates/ encrypted the way the launcher decrypts its run-once tasks (velneRex's Encrypter: XOR 'a').
# Usage: make-content-repo.sh FOLDER REPO [BRANCH]
set -e
src=$(cd "$1" && pwd)
repo=$2
branch=${3:-master}
work=$(mktemp -d)
cp -r "$src"/. "$work"
if [ -d "$work/updates" ]; then
  python3 - "$work/updates" <<'PY'
import os, sys
for name in os.listdir(sys.argv[1]):
    path = os.path.join(sys.argv[1], name)
    with open(path, 'rb') as f:
        data = f.read()
    with open(path, 'wb') as f:
        f.write(bytes(b ^ ord('a') for b in data))
PY
fi
git -C "$work" init -q
git -C "$work" add -A
git -C "$work" -c user.name=sample -c user.email=sample@localhost commit -qm "Sample content"
rm -rf "$repo"
git init -q --bare "$repo"
git -C "$work" push -q "$(cd "$repo" && pwd)" HEAD:refs/heads/"$branch"
rm -rf "$work"
