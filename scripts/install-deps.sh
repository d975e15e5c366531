#!/usr/bin/env bash
# Installs what the build and tests need and is missing: Tree-sitter 0.22 runtime and CLI (whose generated
# ABI-14 parsers that runtime loads), node, npm, cc, and the vendored SQL grammar's fetched files. Run as root.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
ts=/opt/zendeto-tree-sitter
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT

# apt-get against Debian trixie only, on the system's own mirror, leaving the system's suites untouched.
trixie() {
  apt-get -o Dir::Etc::sourcelist="$tmp/sources.list" -o Dir::Etc::sourceparts=/dev/null \
    -o Dir::State::Lists="$tmp/lists" -o Dir::Cache="$tmp/cache" -o APT::Sandbox::User=root -qq "$@"
}
trixie_download() {
  if [ ! -d "$tmp/lists" ]; then
    mirror=$({ cat /etc/apt/sources.list /etc/apt/sources.list.d/* 2>/dev/null || :; } |
      awk '($1 == "deb" || $1 == "URIs:") && !/security/ { for (i = 2; i <= NF; i++) if ($i ~ /:\/\//) { print $i; exit } }')
    echo "deb $mirror trixie main" >"$tmp/sources.list"
    mkdir -p "$tmp/lists/partial" "$tmp/cache"
    trixie update
  fi
  (cd "$tmp" && trixie download "$@")
}

missing=()
command -v node >/dev/null || missing+=(nodejs)
command -v npm >/dev/null || missing+=(npm)
command -v cc >/dev/null || missing+=(gcc libc6-dev)
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update -qq && apt-get install -y -qq "${missing[@]}"
fi

case $(dpkg-query -W -f '${db:Status-Abbrev}${Version}' libtree-sitter-dev 2>/dev/null) in
  'ii 0.22.'*) ;;
  *)
    trixie_download libtree-sitter0.22 libtree-sitter-dev
    dpkg -i "$tmp"/libtree-sitter*.deb
    ldconfig
    ;;
esac

# trixie's CLI needs glibc 2.39: run it through trixie's own loader and libraries, unpacked privately.
case $(tree-sitter --version 2>/dev/null) in
  'tree-sitter 0.22.'*) ;;
  *)
    trixie_download tree-sitter-cli libc6 libgcc-s1
    rm -rf "$ts"
    for deb in "$tmp"/{tree-sitter-cli,libc6,libgcc-s1}_*.deb; do dpkg-deb -x "$deb" "$ts"; done
    ld=$(echo "$ts"/usr/lib/*-linux-gnu*/ld-linux-*.so.*)
    cat >/usr/local/bin/tree-sitter <<WRAPPER
#!/bin/sh
exec $ld --library-path ${ld%/*} $ts/usr/bin/tree-sitter "\$@"
WRAPPER
    chmod 755 /usr/local/bin/tree-sitter
    tree-sitter --version
    ;;
esac

# The SQL grammar: the npm package's grammar with Zendeto's additions appended, and its scanner.
sql=$root/vendor/tree-sitter-sql
if [ ! -f "$sql/src/scanner.c" ] || [ "$sql/grammar.zendeto.js" -nt "$sql/grammar.js" ]; then
  (cd "$tmp" && tar xzf "$(npm pack -s @derekstride/tree-sitter-sql@0.3.11)")
  mkdir -p "$sql/src"
  cp "$tmp/package/src/scanner.c" "$sql/src/"
  { sed 's/^module\.exports = grammar(/const base = grammar(/' "$tmp/package/grammar.js"; cat "$sql/grammar.zendeto.js"; } >"$sql/grammar.js"
fi
