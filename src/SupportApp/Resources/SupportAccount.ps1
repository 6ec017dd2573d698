# SupportApp's local support account. Only the account whose SID SupportApp recorded is ever changed.
param(
    [Parameter(Mandatory = $true)][string]$Username,
    [Parameter(Mandatory = $true)][ValidateSet('Enable', 'Disable', 'AssertDisabled')][string]$Action,
    [securestring]$Password
)
$ErrorActionPreference = 'Stop'
$registry = 'HKLM:\SOFTWARE\SupportApp'
$recorded = (Get-ItemProperty -LiteralPath $registry -Name SupportAccountSid -ErrorAction SilentlyContinue).SupportAccountSid
$named = Get-LocalUser -Name $Username -ErrorAction SilentlyContinue
if ($named -and $named.SID.Value -ne $recorded) { throw "An account named $Username that SupportApp did not create exists. It was left unchanged." }
$owned = if ($recorded) { Get-LocalUser -SID $recorded -ErrorAction SilentlyContinue } else { $null }
switch ($Action) {
    'Enable' {
        if (-not $Password) { throw 'A password is required to enable the support account.' }
        if ($owned) {
            Set-LocalUser -SID $owned.SID -Password $Password -PasswordNeverExpires $true
            Enable-LocalUser -SID $owned.SID
        } else {
            $owned = New-LocalUser -Name $Username -Password $Password -PasswordNeverExpires -AccountNeverExpires -Description 'SupportApp technician access'
            if (!(Test-Path -LiteralPath $registry)) { New-Item -Path $registry -Force | Out-Null }
            New-ItemProperty -LiteralPath $registry -Name SupportAccountSid -Value $owned.SID.Value -PropertyType String -Force | Out-Null
        }
        if (-not (Get-LocalGroupMember -SID 'S-1-5-32-544' | Where-Object { $_.SID -eq $owned.SID })) {
            Add-LocalGroupMember -SID 'S-1-5-32-544' -Member $owned
        }
    }
    'Disable' { if ($owned) { Disable-LocalUser -SID $owned.SID } }
    'AssertDisabled' { if ($owned -and $owned.Enabled) { throw "The support account $Username is still enabled." } }
}
