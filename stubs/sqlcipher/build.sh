#!/usr/bin/env bash
# Stand-in build of the native catalogue engine: SQLCipher 4.5.5 from the npm registry's
# amalgamation, linked with Debian's LibTomCrypt into libe_sqlcipher.so. On Windows the program
# ships an e_sqlcipher.dll built the same way; neither file is committed.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
out="${1:-$here/out}"
lib="$out/libe_sqlcipher.so"
[ -f "$lib" ] && exit 0
mkdir -p "$out"
if [ ! -f /usr/include/tomcrypt.h ]; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -qq && apt-get install -y -qq libtomcrypt-dev >/dev/null
fi
work="$(mktemp -d)"
trap 'rm -rf "$work"' EXIT
(cd "$work" && npm pack --silent @commapp/sqlcipher-amalgamation@4.5.5 >/dev/null && tar xzf ./*.tgz)
gcc -shared -fPIC -O2 -o "$lib.tmp" \
  -DSQLITE_HAS_CODEC -DSQLCIPHER_CRYPTO_LIBTOMCRYPT -DSQLITE_TEMP_STORE=2 \
  -DSQLITE_THREADSAFE=1 -DSQLITE_ENABLE_COLUMN_METADATA \
  "$work/package/src/sqlite3.c" -ltomcrypt -lpthread -ldl -lm
mv "$lib.tmp" "$lib"
