# Desinstalação do GalmeDex, iniciada por Uninstall.StartWorker depois que o jogador confirmou (ou por um teste).
# Vai na linha de comando em base64 de UTF-16: deve ficar curto.
$ErrorActionPreference = 'SilentlyContinue'

# Espera, com limite, o iniciador que pediu fechar; outro processo com o mesmo número não é ele.
for ($i = 0; $i -lt 600; $i++) {
    $p = Get-Process -Id ([int]$env:SPG_REMOVE_PID)
    if (-not $p -or [Math]::Abs($p.StartTime.ToUniversalTime().Ticks - [long]$env:SPG_REMOVE_START) -gt 10000000) { break }
    Start-Sleep -Milliseconds 100
}

# As mesmas pastas que Settings usa.
$test = $env:SPG_REMOVE_TEST
if ($test) {
    $installation = Join-Path $test 'instalacao'
    $desktop = Join-Path $test 'desktop'
    $suffix = '.' + (Split-Path $test -Leaf)
} else {
    $installation = Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'GalmeDex'
    $desktop = [Environment]::GetFolderPath('DesktopDirectory')
    $suffix = ''
}

# Versões, iniciador, apontadores e download pela metade; os dados ficam quando o jogador pediu.
if ($env:SPG_REMOVE_KEEP -eq '1') {
    Get-ChildItem -LiteralPath $installation -Force | Where-Object { $_.Name -ne 'dados' } | Remove-Item -Recurse -Force
} else {
    Remove-Item -LiteralPath $installation -Recurse -Force
}
Remove-Item -LiteralPath (Join-Path $desktop 'GalmeDex.lnk') -Force

# Sem unidade de registro (PowerShell fora do Windows), a chave fica de fora e o resto segue.
if (Test-Path 'HKCU:\') {
    Remove-Item -LiteralPath ('HKCU:\Software\Microsoft\Windows\CurrentVersion\Uninstall\GalmeDex' + $suffix) -Recurse -Force
}
