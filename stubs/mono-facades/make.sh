#!/bin/bash
# Mono facades (stand-in) replacing the NuGet ValueTask / IAsyncDisposable assemblies in OUTDIR
here=$(cd "$(dirname "$0")" && pwd); out=$1
for pair in System.Threading.Tasks.Extensions:ValueTask Microsoft.Bcl.AsyncInterfaces:AsyncInterfaces; do
  name=${pair%%:*}; dll="$out/$name.dll"
  [ -f "$dll" ] || continue
  [ "$(stat -c%s "$dll")" -lt 8000 ] && continue   # already a facade
  ver=$(monodis --assembly "$dll" | awk '/^Version:/{print $2}')
  tmp=$(mktemp -d)
  sn -q -e "$dll" "$tmp/key.snk" >/dev/null
  echo "[assembly: System.Reflection.AssemblyVersion(\"$ver\")]" > "$tmp/ver.cs"
  mcs -nologo -target:library -delaysign+ -keyfile:"$tmp/key.snk" -out:"$tmp/$name.dll" "$here/${pair#*:}.cs" "$tmp/ver.cs" && cp "$tmp/$name.dll" "$dll"
  rm -rf "$tmp"
done
exit 0
