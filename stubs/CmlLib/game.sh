#!/bin/sh
# Stand-in for the game: prints the arguments it was started with and exits 0.
echo "Game stand-in started with: $*"
exit 0
