# SupportApp's OpenSSH default shell: records the original HKLM\SOFTWARE\OpenSSH values, sets Windows PowerShell,
# and restores or accepts the recorded values.
function Invoke-SupportShellState {
    param(
        [Parameter(Mandatory = $true)][ValidateSet('Enable', 'Restore', 'Accept')][string]$Action,
        [Parameter(Mandatory = $true)][string]$StateDirectory,
        [switch]$LegacyInstalled
    )
    $ErrorActionPreference = 'Stop'
    $registry = 'HKLM:\SOFTWARE\OpenSSH'
    $record = Join-Path $StateDirectory 'ssh-shell-state.json'
    # Left by the first record: from then on the recorded values are the customer's, never an older SupportApp's.
    $recorded = Join-Path $StateDirectory 'ssh-shell-recorded'
    $shell = Join-Path ([Environment]::SystemDirectory) 'WindowsPowerShell\v1.0\powershell.exe'
    $names = 'DefaultShell', 'DefaultShellCommandOption'
    function Read-Value($name) { (Get-ItemProperty -LiteralPath $registry -Name $name -ErrorAction SilentlyContinue).$name }
    switch ($Action) {
        'Enable' {
            if (!(Test-Path -LiteralPath $shell -PathType Leaf)) { throw 'Windows PowerShell executable missing' }
            if (!(Test-Path -LiteralPath $record)) {
                $original = @{}
                # An older SupportApp set the shell without a record: its value is not the customer's original.
                foreach ($name in $names) { $original[$name] = if ($LegacyInstalled -and !(Test-Path -LiteralPath $recorded) -and (Read-Value 'DefaultShell') -eq $shell) { $null } else { Read-Value $name } }
                New-Item -ItemType Directory -Path $StateDirectory -Force | Out-Null
                $original | ConvertTo-Json | Set-Content -LiteralPath $record -Encoding UTF8
                Set-Content -LiteralPath $recorded -Value '1'
            }
            if (!(Test-Path -LiteralPath $registry)) { New-Item -Path $registry -Force | Out-Null }
            New-ItemProperty -LiteralPath $registry -Name DefaultShell -Value $shell -PropertyType String -Force | Out-Null
            New-ItemProperty -LiteralPath $registry -Name DefaultShellCommandOption -Value '-c' -PropertyType String -Force | Out-Null
            if ((Read-Value 'DefaultShell') -ne $shell) { throw 'SSH shell verification failed' }
        }
        'Restore' {
            if (!(Test-Path -LiteralPath $record)) { return }
            if ((Read-Value 'DefaultShell') -ne $shell) { throw 'The SSH default shell was changed by someone else; the record was kept.' }
            $original = Get-Content -LiteralPath $record -Raw | ConvertFrom-Json
            foreach ($name in $names) {
                if ($null -eq $original.$name) { Remove-ItemProperty -LiteralPath $registry -Name $name -ErrorAction SilentlyContinue }
                else { New-ItemProperty -LiteralPath $registry -Name $name -Value $original.$name -PropertyType String -Force | Out-Null }
            }
            Remove-Item -LiteralPath $record
        }
        'Accept' { if (Test-Path -LiteralPath $record) { Remove-Item -LiteralPath $record } }
    }
}
