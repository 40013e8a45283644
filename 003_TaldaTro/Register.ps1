# Registers the TaldaTro OneNote add-in for the current user (Windows only).
# OneNote loads COM add-ins out of process, so the class gets a DLL-surrogate AppID
# (the add-in ends that surrogate process itself after OnDisconnection).
# Usage: powershell -ExecutionPolicy Bypass -File Register.ps1 [-Dll path\to\TaldaTro.dll] [-Unregister]
param([string]$Dll = "$PSScriptRoot\bin\Release\net48\TaldaTro.dll", [switch]$Unregister)

$clsid = '{88AB88AB-CDFB-4C68-9C3A-F10B75A5BC61}'
$progId = 'TaldaTro'
$classes = 'HKCU:\Software\Classes'
$addInKey = 'HKCU:\Software\Microsoft\Office\OneNote\AddIns\' + $progId

if ($Unregister) {
    Remove-Item "$classes\CLSID\$clsid", "$classes\AppID\$clsid", "$classes\$progId", $addInKey -Recurse -ErrorAction SilentlyContinue
    return
}

$dllPath = (Resolve-Path $Dll).Path
$assembly = [System.Reflection.AssemblyName]::GetAssemblyName($dllPath).FullName

New-Item "$classes\$progId\CLSID" -Force -Value $clsid | Out-Null
New-Item "$classes\CLSID\$clsid" -Force -Value 'TaldaTro.AddIn' | Out-Null
New-ItemProperty "$classes\CLSID\$clsid" -Name AppID -Value $clsid -Force | Out-Null
New-Item "$classes\CLSID\$clsid\ProgId" -Force -Value $progId | Out-Null
$inproc = New-Item "$classes\CLSID\$clsid\InprocServer32" -Force -Value 'mscoree.dll'
foreach ($pair in @{ ThreadingModel = 'Both'; Class = 'TaldaTro.AddIn'; Assembly = $assembly; RuntimeVersion = 'v4.0.30319'; CodeBase = ([Uri]$dllPath).AbsoluteUri }.GetEnumerator()) {
    New-ItemProperty $inproc.PSPath -Name $pair.Key -Value $pair.Value -Force | Out-Null
}
New-Item "$classes\AppID\$clsid" -Force | Out-Null
New-ItemProperty "$classes\AppID\$clsid" -Name DllSurrogate -Value '' -Force | Out-Null

New-Item $addInKey -Force | Out-Null
New-ItemProperty $addInKey -Name LoadBehavior -Value 3 -PropertyType DWord -Force | Out-Null
New-ItemProperty $addInKey -Name FriendlyName -Value 'Dalreto' -Force | Out-Null
New-ItemProperty $addInKey -Name Description -Value 'Dalreto OneNote Plug-in' -Force | Out-Null
