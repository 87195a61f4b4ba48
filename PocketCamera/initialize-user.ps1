# Makes this user's connection identity on first start, for Windows PowerShell 5.1: a self-signed
# certificate in identity.pfx under a random password, that password under DPAPI (CurrentUser) in
# identity.key, and a short random id in host-id.txt, all in %LOCALAPPDATA%\PocketCamera.
$ErrorActionPreference = 'Stop'
Add-Type -AssemblyName System.Security
$folder = Join-Path $env:LOCALAPPDATA 'PocketCamera'
New-Item -ItemType Directory -Force -Path $folder | Out-Null
$rng = [System.Security.Cryptography.RandomNumberGenerator]::Create()
$secret = New-Object byte[] 24; $rng.GetBytes($secret)
$password = [Convert]::ToBase64String($secret)
$id = New-Object byte[] 4; $rng.GetBytes($id)

$certificate = New-SelfSignedCertificate -Subject 'CN=PocketCamera' -KeyAlgorithm RSA -KeyLength 2048 `
    -KeyExportPolicy Exportable -NotAfter (Get-Date).AddYears(10) -CertStoreLocation 'Cert:\CurrentUser\My'
try {
    Export-PfxCertificate -Cert $certificate -FilePath (Join-Path $folder 'identity.pfx') `
        -Password (ConvertTo-SecureString $password -AsPlainText -Force) | Out-Null
} finally {
    Remove-Item -Path ('Cert:\CurrentUser\My\' + $certificate.Thumbprint) -DeleteKey
}
$key = [System.Security.Cryptography.ProtectedData]::Protect([Text.Encoding]::UTF8.GetBytes($password), $null,
    [System.Security.Cryptography.DataProtectionScope]::CurrentUser)
[IO.File]::WriteAllBytes((Join-Path $folder 'identity.key'), $key)
[IO.File]::WriteAllText((Join-Path $folder 'host-id.txt'), (($id | ForEach-Object { $_.ToString('x2') }) -join ''))
