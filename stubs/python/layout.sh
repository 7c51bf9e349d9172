#!/usr/bin/env bash
# Stand-in for a Windows install of Python, which cannot be had on these machines. It makes a folder laid
# out as PythonUtilities.GetPythonDLLPath looks for it (python.exe beside python3XX.dll), linked to Debian's
# /usr/bin/python3 and its libpython3 shared library, whatever version and architecture the machine has.
# Point the `path` variable at the folder:
#     bash stubs/python/layout.sh [folder]      (default: stubs/python/install)
#     export path=$PWD/stubs/python/install
set -euo pipefail
folder=${1:-$(dirname "$0")/install}
mkdir -p "$folder"
read -r version library < <(/usr/bin/python3 -c 'import sysconfig as s; v = s.get_config_var
print(v("py_version_nodot"), v("LIBDIR") + "/" + v("INSTSONAME"))')
ln -sf /usr/bin/python3 "$folder/python.exe"
ln -sf "$library" "$folder/python$version.dll"
