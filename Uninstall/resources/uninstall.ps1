# Removes CyvoNix from this computer. Uninstall.exe runs it from its stage folder
# (uninstall-<32 hex>) inside the program folder, and reads the lines it prints:
# EVESIC_PROGRESS|<percent>|<message> as it goes, EVESIC_ERROR|<message> on a failure.
param([switch]$RemoveData)

$ErrorActionPreference = 'Stop'
try {
  $stage = [IO.Path]::GetFullPath($PSScriptRoot)
  $root = Split-Path -Parent $stage
  $separator = [IO.Path]::DirectorySeparatorChar

  Write-Output 'EVESIC_PROGRESS|10|Encerrando o CyvoNix'
  foreach ($process in @(Get-Process)) {
    $path = $null
    try { $path = $process.Path } catch { }
    if ($path -and $path.StartsWith($root + $separator, [StringComparison]::OrdinalIgnoreCase) -and
        -not $path.StartsWith($stage + $separator, [StringComparison]::OrdinalIgnoreCase)) {
      Stop-Process -Id $process.Id -Force
      $process.WaitForExit(10000) | Out-Null
    }
  }

  Write-Output 'EVESIC_PROGRESS|40|Removendo os arquivos do programa'
  foreach ($entry in @(Get-ChildItem -LiteralPath $root -Force)) {
    if ($entry.Name -eq 'Data' -or ($entry.PSIsContainer -and $entry.Name -match '^uninstall-[a-f0-9]{32}$')) { continue }
    Remove-Item -LiteralPath $entry.FullName -Recurse -Force
  }

  Write-Output 'EVESIC_PROGRESS|70|Removendo os atalhos'
  foreach ($folder in @([Environment]::GetFolderPath('CommonDesktopDirectory'), [Environment]::GetFolderPath('CommonPrograms'))) {
    if (-not $folder) { continue }
    foreach ($name in @('CyvoNix.url', 'Desinstalar CyvoNix.lnk')) {
      $shortcut = Join-Path $folder $name
      if (Test-Path -LiteralPath $shortcut) { Remove-Item -LiteralPath $shortcut -Force }
    }
  }

  if ($RemoveData) {
    Write-Output 'EVESIC_PROGRESS|85|Apagando a pasta Data'
    $data = Join-Path $root 'Data'
    if (Test-Path -LiteralPath $data) { Remove-Item -LiteralPath $data -Recurse -Force }
  }

  Write-Output 'EVESIC_PROGRESS|98|Desinstalacao concluida'
  exit 0
} catch {
  Write-Output ('EVESIC_ERROR|' + $_.Exception.Message)
  exit 1
}
