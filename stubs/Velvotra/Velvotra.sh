#!/bin/sh
# Stand-in for the game: it says that it started and stays up a few seconds, so the launcher's
# game-running check can be seen.
cd "$(dirname "$0")"
echo "Velvotra $(cat data/version.txt) started in $(pwd)"
sleep 8
