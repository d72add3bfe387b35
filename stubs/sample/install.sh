#!/usr/bin/env bash
# Lays a copy of the sample install into the folder given: the product's files, Mono's registry
# store in <folder>/registry (point MONO_REGISTRY_PATH at it) and the start-menu link that
# ElementsApp rewrites (Mono's CommonStartMenu is "", so it lies under /Programs).
set -eu
dest=$(realpath -m "$1")
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$dest"
cp -r "$here/Elements" "$here/Dashboard" "$here/JobManager" "$dest/"

key() { # registry key, install folder, version
  mkdir -p "$dest/registry/LocalMachine/software/melretro/$1"
  printf '<values><value name="InstallDir" type="string">%s/</value><value name="Version" type="string">%s</value></values>\n' \
    "$2" "$3" > "$dest/registry/LocalMachine/software/melretro/$1/values.xml"
}
key sqlinventorymanager "$dest/Elements" 3.2.1
key cwf "$dest/Dashboard" 2.0.4
key sqlenterprisejobmanager "$dest/JobManager" 4.1.0

mkdir -p "/Programs/Melretro/SQL Elements"
echo "http://localhost:9290/" > "/Programs/Melretro/SQL Elements/SQL Elements.lnk"
