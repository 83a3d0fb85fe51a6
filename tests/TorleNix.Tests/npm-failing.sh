#!/bin/sh
# Test double for npm; other commands than install go to the real npm. NPM_FAILURE=EACCES: fails like npm without write access to its global folder
# while its output goes to the tray's pipe, and runs the real npm when the elevated retry
# (cmd.exe /c ... > log) redirects it into a file. NPM_FAILURE=EBUSY: fails once like npm on a
# locked file, then runs the real npm.
[ "$1" = install ] || exec npm "$@"
if [ "$NPM_FAILURE" = EACCES ] && [ -p /dev/stdout ]; then
  echo "npm error code EACCES"; echo "npm error Error: EACCES: permission denied, mkdir '$npm_config_prefix'"; exit 243
fi
if [ "$NPM_FAILURE" = EBUSY ] && [ ! -f "$npm_config_prefix.busy" ]; then
  touch "$npm_config_prefix.busy"
  echo "npm error code EBUSY"; echo "npm error EBUSY: resource busy or locked, rename '$npm_config_prefix'"; exit 1
fi
exec npm "$@"
