# Prepara esta máquina para rodar e testar o iniciador com os substitutos de stubs/; use com `. stubs/ambiente.sh`.
# Instala o que falta (só na primeira vez) e guarda certificado, PowerShell e registro em $GALMEDEX_AMBIENTE.
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
export GALMEDEX_AMBIENTE=${GALMEDEX_AMBIENTE:-$HOME/.cache/galmedex-ambiente}
mkdir -p "$GALMEDEX_AMBIENTE/bin"

missing=
for need in mono:mono-complete xvfb-run:xvfb xauth:xauth xmessage:x11-utils openssl:openssl; do
    command -v "${need%%:*}" >/dev/null || missing="$missing ${need#*:}"
done
if [ -n "$missing" ]; then
    apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends $missing
fi

# PowerShell de verdade, para a desinstalação (Uninstall.ps1).
[ -x "$GALMEDEX_AMBIENTE/pwsh/pwsh" ] ||
    dotnet tool install --tool-path "$GALMEDEX_AMBIENTE/pwsh" PowerShell --version 7.6.10

# Certificado do site substituto para os três nomes https fixos no iniciador, de confiança para o Mono.
if ! openssl x509 -noout -text -in "$GALMEDEX_AMBIENTE/site.crt" 2>/dev/null | grep -q DNS:site.example; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=arquivos-do-jogo.example" \
        -addext "subjectAltName=DNS:arquivos-do-jogo.example,DNS:defeitos.example,DNS:site.example" \
        -keyout "$GALMEDEX_AMBIENTE/site.key" -out "$GALMEDEX_AMBIENTE/site.crt" 2>/dev/null &&
        cat "$GALMEDEX_AMBIENTE/site.key" "$GALMEDEX_AMBIENTE/site.crt" > "$GALMEDEX_AMBIENTE/site.pem"
fi
cert-sync --user --quiet "$GALMEDEX_AMBIENTE/site.crt"

# O runtime do Visual C++ de um PC de jogador, como Install.VcRuntimeInstalled o lê.
export MONO_REGISTRY_PATH=$GALMEDEX_AMBIENTE/registro
[ -d "$MONO_REGISTRY_PATH/LocalMachine" ] ||
    csharp -e 'Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64").SetValue("Installed", 1);'

# O Mono procura o nome relativo WindowsPowerShell\v1.0\powershell.exe, barras e tudo, em cada pasta do PATH,
# e inicia o que achou com as barras viradas para /.
mkdir -p "$GALMEDEX_AMBIENTE/bin/WindowsPowerShell/v1.0"
for name in 'WindowsPowerShell\v1.0\powershell.exe' WindowsPowerShell/v1.0/powershell.exe; do
    ln -sf "$stubs/powershell" "$GALMEDEX_AMBIENTE/bin/$name"
done
ln -sf "$stubs/notepad" "$GALMEDEX_AMBIENTE/bin/notepad.exe"
export PATH=$GALMEDEX_AMBIENTE/bin:$GALMEDEX_AMBIENTE/pwsh:$PATH
