#!/usr/bin/env bash
# Publica uma versão do jogo substituto (stubs/jogo) para o site substituto (stubs/site.py):
#   stubs/publicar.sh VERSAO PASTA [novidade…]
# PASTA/jogo-VERSAO.zip leva GalmeDex/Binaries/Win64/GalmeDex.exe; PASTA/versao.json o descreve como o site.
set -euo pipefail
version=$1 folder=$2
shift 2
stubs=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$folder"
folder=$(cd "$folder" && pwd)
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
mkdir -p "$work/GalmeDex/Binaries/Win64"
mcs -nologo -out:"$work/GalmeDex/Binaries/Win64/GalmeDex.exe" "$stubs/jogo/GalmeDex.cs"
rm -f "$folder/jogo-$version.zip"
(cd "$work" && python3 -m zipfile -c "$folder/jogo-$version.zip" GalmeDex)
python3 - "$folder" "$version" "$@" <<'PY'
import hashlib, json, os, sys
folder, version, news = sys.argv[1], sys.argv[2], sys.argv[3:]
with open(os.path.join(folder, "jogo-%s.zip" % version), "rb") as f:
    data = f.read()
with open(os.path.join(folder, "versao.json"), "w", encoding="utf-8") as f:
    json.dump({"versao": version, "tamanho": len(data), "sha256": hashlib.sha256(data).hexdigest(),
               "url": "https://arquivos-do-jogo.example/jogo-%s.zip" % version,
               "iniciador_minimo": 4, "novidades": news}, f, ensure_ascii=False)
PY
