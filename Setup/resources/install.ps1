# Installs CyvoNix on this computer. Setup.exe extracts its payload into a setup-<guid> folder
# inside the program folder and runs this script from there; it reads the lines it prints:
# CYVONIX_PROGRESS|<percent>|<message> as it goes, CYVONIX_ERROR|<message> on a failure.
param([switch]$Graphical)

$ErrorActionPreference = 'Stop'
try {
  $setup = [IO.Path]::GetFullPath($PSScriptRoot)
  $root = Split-Path -Parent $setup

  Write-Output 'CYVONIX_PROGRESS|30|Copiando os arquivos do programa'
  foreach ($entry in @(Get-ChildItem -LiteralPath $setup -Force)) {
    if ($entry.Name -eq 'install.ps1') { continue }
    Copy-Item -LiteralPath $entry.FullName -Destination $root -Recurse -Force
  }

  Write-Output 'CYVONIX_PROGRESS|70|Criando a pasta Data'
  New-Item -ItemType Directory -Path (Join-Path $root 'Data') -Force | Out-Null

  Write-Output 'CYVONIX_PROGRESS|85|Criando os atalhos'
  foreach ($folder in @([Environment]::GetFolderPath('CommonDesktopDirectory'), [Environment]::GetFolderPath('CommonPrograms'))) {
    if (-not $folder) { continue }
    $shell = New-Object -ComObject WScript.Shell
    $central = $shell.CreateShortcut((Join-Path $folder 'CyvoNix.url'))
    $central.TargetPath = 'http://127.0.0.1:4173/'
    $central.Save()
    $uninstaller = $shell.CreateShortcut((Join-Path $folder 'Desinstalar CyvoNix.lnk'))
    $uninstaller.TargetPath = Join-Path $root 'Uninstall.exe'
    $uninstaller.WorkingDirectory = $root
    $uninstaller.Save()
  }

  Write-Output 'CYVONIX_PROGRESS|98|Instalacao concluida'
  exit 0
} catch {
  Write-Output ('CYVONIX_ERROR|' + $_.Exception.Message)
  exit 1
}
