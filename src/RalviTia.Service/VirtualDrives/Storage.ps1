# Storage actions of RalviTia.Service, run by StorageProcess as `& $body $Request`.
# Each request writes optional PPVHD stage frames and one PPVHD result frame.
param($Request)

function Send($frame) { [Console]::WriteLine('PPVHD:' + ($frame | ConvertTo-Json -Depth 6 -Compress)) }
function Stage([string]$text) { Send @{ Id = [string]$Request.StorageRequestId; Stage = $text } }
function Reply($result) { $result.Ok = $true; Send @{ Id = [string]$Request.StorageRequestId; Result = $result } }

function Encryptable([string]$volume) {
    $path = $volume.TrimEnd('\')
    Get-CimInstance -Namespace 'root\CIMV2\Security\MicrosoftVolumeEncryption' -ClassName Win32_EncryptableVolume -ErrorAction SilentlyContinue |
        Where-Object { $_.DeviceID.TrimEnd('\') -eq $path } | Select-Object -First 1
}

function BitLockerState([string]$volume) {
    $item = Encryptable $volume
    if ($null -eq $item) { return @{ Protected = $false; Locked = $false; Known = $false; Percent = 0; ConversionStatus = 0 } }
    $conversion = Invoke-CimMethod -InputObject $item -MethodName GetConversionStatus
    $lock = Invoke-CimMethod -InputObject $item -MethodName GetLockStatus
    @{
        Protected = ($conversion.ConversionStatus -ne 0 -or $lock.LockStatus -eq 1)
        Locked = ($lock.LockStatus -eq 1)
        Known = $true
        Percent = [int]$conversion.EncryptionPercentage
        ConversionStatus = [int]$conversion.ConversionStatus
    }
}

function Volumes {
    $known = @{}
    foreach ($item in @($Request.KnownPartitions)) { if ($null -ne $item) { $known[[int]$item.Partition] = [string]$item.Protection } }
    $result = @()
    foreach ($partition in @(Get-Partition -DiskNumber ([int]$Request.Disk) -ErrorAction SilentlyContinue | Where-Object { $_.Type -notin @('Reserved', 'System', 'Recovery') })) {
        $path = @($partition.AccessPaths | Where-Object { $_ -like '\\?\Volume{*}\' }) | Select-Object -First 1
        if (-not $path) { continue }
        $volume = Get-Volume -Partition $partition -ErrorAction SilentlyContinue
        $entry = [ordered]@{
            Partition = [int]$partition.PartitionNumber; VolumePath = [string]$path
            Label = [string]$volume.FileSystemLabel; FileSystem = $(if ($volume.FileSystem) { [string]$volume.FileSystem } else { 'RAW' })
            Letter = $(if ($partition.DriveLetter -and [char]$partition.DriveLetter -ne [char]0) { [string]$partition.DriveLetter } else { '' })
            Protection = 'auto'; Locked = $false; LockStateKnown = $true
        }
        if ($Request.ScanProtection -or $Request.ForceProtection -or $known[$entry.Partition] -eq 'bitlocker') {
            $state = BitLockerState $path
            if ($state.Protected -or (-not $state.Known -and $known[$entry.Partition] -eq 'bitlocker')) { $entry.Protection = 'bitlocker' }
            $entry.Locked = $state.Locked
            $entry.LockStateKnown = $state.Known
            if ($entry.Locked) { $entry.FileSystem = 'Unknown' }
        }
        $result += $entry
    }
    ,$result
}

function SecureText([string]$value) { ConvertTo-SecureString -String $value -AsPlainText -Force }

function Unlock([string]$volume, [string]$secret) {
    if ($secret -match '^(\d{6}-){7}\d{6}$') { Unlock-BitLocker -MountPoint $volume -RecoveryPassword $secret | Out-Null }
    else { Unlock-BitLocker -MountPoint $volume -Password (SecureText $secret) | Out-Null }
}

switch ([string]$Request.Action) {
    'capabilities' {
        $available = $null -ne (Get-Command Enable-BitLocker -ErrorAction SilentlyContinue)
        if ($available) { $available = $null -ne (Get-CimClass -Namespace 'root\CIMV2\Security\MicrosoftVolumeEncryption' -ClassName Win32_EncryptableVolume -ErrorAction SilentlyContinue) }
        Reply @{ BitLocker = $available }
    }
    'initialize' {
        $disk = Get-Disk -Number ([int]$Request.Disk)
        if ($disk.PartitionStyle -eq 'RAW') {
            Stage 'Inicializando o disco virtual'
            Initialize-Disk -Number $disk.Number -PartitionStyle GPT | Out-Null
        }
        $partition = @(Get-Partition -DiskNumber $disk.Number -ErrorAction SilentlyContinue | Where-Object { $_.Type -eq 'Basic' }) | Select-Object -First 1
        if ($null -eq $partition) {
            Stage 'Criando a partição de dados'
            $partition = New-Partition -DiskNumber $disk.Number -UseMaximumSize
        }
        $path = @($partition.AccessPaths | Where-Object { $_ -like '\\?\Volume{*}\' }) | Select-Object -First 1
        if (-not (Get-Volume -Partition $partition -ErrorAction SilentlyContinue).FileSystem -and -not (BitLockerState ([string]$path)).Protected) {
            Stage ('Formatando em ' + [string]$Request.FileSystem)
            Format-Volume -Partition $partition -FileSystem ([string]$Request.FileSystem) -NewFileSystemLabel ([string]$Request.VolumeLabel) -Confirm:$false | Out-Null
        }
        Reply @{ Volumes = (Volumes) }
    }
    'volumes' {
        Stage 'Consultando as partições do disco virtual'
        $list = Volumes
        if ($Request.PrepareMount) {
            $selected = @($list | Where-Object { $_.Partition -eq [int]$Request.SelectedPartition }) | Select-Object -First 1
            if ($null -eq $selected -and @($list).Count -eq 1) { $selected = $list[0] }
            if ($null -eq $selected) { throw 'Partição não encontrada' }
            if ($Request.ExpectedVolume -and $selected.VolumePath -ne [string]$Request.ExpectedVolume) { throw 'Partição alterada' }
            if ($Request.OccupiedVolume -and $selected.VolumePath -ne [string]$Request.OccupiedVolume) { throw 'Letra ocupada' }
            if ($selected.Protection -eq 'bitlocker' -and $selected.Locked -and $Request.Password) {
                Stage 'Desbloqueando o BitLocker'
                Unlock $selected.VolumePath ([string]$Request.Password)
                $list = Volumes
            }
        }
        Reply @{ Volumes = $list }
    }
    'bitlocker-enable' {
        $volume = [string]$Request.VolumePath
        $method = switch ([int]$Request.EncryptionMethod) { 7 { 'XtsAes256' } 4 { 'Aes256' } default { throw 'Método inválido' } }
        $state = BitLockerState $volume
        if ($state.Locked) {
            Stage 'Desbloqueando o BitLocker'
            Unlock $volume ([string]$Request.Password)
            $state = BitLockerState $volume
        }
        if (-not $state.Protected) {
            Stage 'Ativando BitLocker com senha'
            Enable-BitLocker -MountPoint $volume -EncryptionMethod $method -UsedSpaceOnly:([bool]$Request.NewVolume) -PasswordProtector -Password (SecureText ([string]$Request.Password)) | Out-Null
        }
        if (-not (@((Get-BitLockerVolume -MountPoint $volume).KeyProtector) | Where-Object { $_.KeyProtectorType -eq 'RecoveryPassword' })) {
            Stage 'Registrando a chave de recuperação'
            Add-BitLockerKeyProtector -MountPoint $volume -RecoveryPasswordProtector -RecoveryPassword ([string]$Request.Recovery) | Out-Null
        }
        $state = BitLockerState $volume
        Reply @{ Locked = $state.Locked; Percent = $state.Percent; ConversionStatus = $state.ConversionStatus }
    }
    'bitlocker-status' {
        $state = BitLockerState ([string]$Request.VolumePath)
        Reply @{ Locked = $state.Locked; Percent = $state.Percent; ConversionStatus = $state.ConversionStatus }
    }
    'bitlocker-lock' {
        Stage 'Bloqueando o BitLocker'
        Lock-BitLocker -MountPoint ([string]$Request.VolumePath) -ForceDismount | Out-Null
        $state = BitLockerState ([string]$Request.VolumePath)
        Reply @{ Locked = $state.Locked; Percent = $state.Percent; ConversionStatus = $state.ConversionStatus }
    }
    'bitlocker-unlock' {
        Stage 'Desbloqueando o BitLocker'
        Unlock ([string]$Request.VolumePath) ([string]$Request.Password)
        $state = BitLockerState ([string]$Request.VolumePath)
        Reply @{ Locked = $state.Locked; Percent = $state.Percent; ConversionStatus = $state.ConversionStatus }
    }
    default { throw 'Ação desconhecida' }
}
