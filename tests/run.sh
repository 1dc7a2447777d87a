#!/usr/bin/env bash
# Builds the launcher with its own build file and runs it with mono under one Xvfb, one case a job.
set -u
cd "$(dirname "$0")/.."
work=$(mktemp -d) exe=$PWD/src/bin/Debug/net48/BriraTroTestLauncher.exe pass=0 fail=0
build() { dotnet build src -nologo "$@" >"$work/build.log" 2>&1 || { cat "$work/build.log"; exit 1; }; }
# Variants first, each copied aside, then the plain build that the other cases use.
build
mkdir "$work/client" && cp stubs/BriraTroRemote/bin/Debug/net48/*.exe "$work/client/"
build -p:ClientDirectory="$work/client/" && cp $exe "$work/nolib.exe"
printf ' \n\t\n' >"$work/blank.token"
build -p:OrganizationTokenFile="$work/blank.token" && cp $exe "$work/blank.exe"
build
Xvfb -displayfd 3 -nolisten tcp 3>"$work/display" 2>/dev/null & xvfb=$!
trap 'kill $xvfb; rm -rf "$work"' EXIT
while [ ! -s "$work/display" ]; do sleep 0.1; done
export DISPLAY=:$(cat "$work/display")

# prepare CASE [GUID]: a case folder with its own temp folder and registry, holding GUID if given
prepare() {
  dir=$work/$1 reg=$work/$1/reg/LocalMachine/software/microsoft/cryptography
  mkdir -p "$dir/tmp" "$reg"
  [ -z "${2:-}" ] || echo "<values><value name=\"MachineGuid\" type=\"string\">$2</value></values>" >"$reg/values.xml"
}
# launch EXE [ARG]: runs EXE in the case folder as users do and presses Return in any box it shows;
# sets code, box (the box's title), out and folder.
launch() {
  (cd "$dir" && TMPDIR=$dir/tmp MONO_REGISTRY_PATH=$dir/reg timeout 30 mono "$1" ${2:+"$2"} >out 2>&1; echo $? >code) &
  local pid=$! win; box=
  while kill -0 $pid 2>/dev/null; do
    win=$(xdotool search --name '^BriraTro Remote - ' 2>/dev/null | head -1)
    [ -z "$win" ] || { box=$(xdotool getwindowname $win); xdotool key --window $win Return 2>/dev/null; sleep 1; }
    sleep 0.3
  done
  code=$(cat "$dir/code") out=$(cat "$dir/out") folder=$(echo "$dir"/tmp/BriraTro-Remote-Teste-*)
}
# verdict NAME CONDITION...: the case passes when every condition holds
verdict() {
  local name=$1 c bad=; shift
  for c in "$@"; do eval "$c" || bad+=" [$c]"; done
  if [ -z "$bad" ]; then pass=$((pass + 1)); echo "ok: $name"; else fail=$((fail + 1)); echo "FAIL: $name:$bad"; echo "$out"; fi
}
has() { grep -qxF "$1" <<<"$out"; }

guid=0a1b2c3d-4e5f-4a6b-8c7d-9e0f1a2b3c4d
prepare launch $guid; BRIRATRO_STUB_EXIT=7 launch $exe
verdict launch '[ "$code" = 0 ] && [ "$box" = "BriraTro Remote - diagnostico" ]' 'has "args: --noinstall"' \
  'has "folder: $folder"' 'has "org_token: $(cat src/organization.token)"' \
  'has "BRIRATRO_API_BASE: https://briratro.example/functions/v1"' \
  'has "BRIRATRO_AGENT_CONFIG: $folder/portable-agent.json {\"machine_id\":\"${guid^^}\"}"' \
  '[ ! -e "$folder/org_token" ] && [ -e "$folder/BriraTro Remote.exe" ]'

prepare verify $guid; launch $exe --verificar
verdict verify '[ "$code" = 0 ] && [ -z "$box" ] && [ -z "$out" ]' '[ -z "$(ls "$dir/tmp")" ]'

prepare installed; mkdir "$dir/Agente Briratro" && echo '{}' >"$dir/Agente Briratro/config.json"; launch $exe
verdict installed '[ "$code" = 0 ]' 'has "args: --noinstall"' 'has "BRIRATRO_AGENT_CONFIG: "' '[ ! -e "$folder/portable-agent.json" ]'

failures=
prepare no-guid; launch $exe; failures+="$code $box;"
prepare bad-guid not-a-guid; launch $exe; failures+="$code $box;"
prepare blank-token $guid; launch "$work/blank.exe"; failures+="$code $box;"
prepare no-library $guid; launch "$work/nolib.exe"; failures+="$code $box;"
out=$failures expected="1 BriraTro Remote - teste;"
verdict failures '[ "$failures" = "$expected$expected$expected$expected" ]'

prepare long $guid; BRIRATRO_STUB_SECONDS=9 launch $exe
verdict long-run '[ "$code" = 0 ] && [ -z "$box" ]' 'has "args: --noinstall"'

echo "$pass passed, $fail failed"
[ $fail = 0 ]
