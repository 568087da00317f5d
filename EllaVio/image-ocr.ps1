# Órbita Stream · OCR de Windows (Windows.Media.Ocr) para importar torneos desde una imagen.
# Salida (stdout, UTF-8): {"width":<ancho de la imagen>,"words":[{"Text","X","Y","Width","Height"}]} en píxeles de la imagen original.
param([Parameter(Mandatory = $true)][string]$ImagePath, [double]$Scale = 1, [string]$Room = '')
$ErrorActionPreference = 'Stop'
trap { [Console]::Error.WriteLine($_.Exception.Message); exit 1 }
[Console]::OutputEncoding = New-Object System.Text.UTF8Encoding $false
Add-Type -AssemblyName System.Runtime.WindowsRuntime
$null = [Windows.Storage.StorageFile, Windows.Storage, ContentType = WindowsRuntime]
$null = [Windows.Storage.Streams.IRandomAccessStream, Windows.Storage.Streams, ContentType = WindowsRuntime]
$null = [Windows.Graphics.Imaging.BitmapDecoder, Windows.Graphics.Imaging, ContentType = WindowsRuntime]
$null = [Windows.Media.Ocr.OcrEngine, Windows.Foundation, ContentType = WindowsRuntime]
$asTask = [System.WindowsRuntimeSystemExtensions].GetMethods() | Where-Object {
    $_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 -and $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1' } | Select-Object -First 1
function Await($operation, [Type]$type) {
    $task = $asTask.MakeGenericMethod($type).Invoke($null, @($operation))
    $null = $task.Wait(-1); $task.Result
}
if (-not (Test-Path -LiteralPath $ImagePath -PathType Leaf)) { throw "No se encontró la imagen: $ImagePath" }
$path = (Resolve-Path -LiteralPath $ImagePath).ProviderPath
$file = Await ([Windows.Storage.StorageFile]::GetFileFromPathAsync($path)) ([Windows.Storage.StorageFile])
$stream = Await ($file.OpenAsync([Windows.Storage.FileAccessMode]::Read)) ([Windows.Storage.Streams.IRandomAccessStream])
try {
    $decoder = Await ([Windows.Graphics.Imaging.BitmapDecoder]::CreateAsync($stream)) ([Windows.Graphics.Imaging.BitmapDecoder])
    $width = [int]$decoder.PixelWidth; $height = [int]$decoder.PixelHeight
    $engine = [Windows.Media.Ocr.OcrEngine]::TryCreateFromUserProfileLanguages()
    if ($null -eq $engine) { throw 'Windows no tiene un idioma con OCR instalado. Agregá un paquete de idioma en Configuración → Hora e idioma.' }
    # El motor admite hasta MaxImageDimension píxeles por lado: se escala la imagen y se devuelven coordenadas de la original.
    $max = [double][Windows.Media.Ocr.OcrEngine]::MaxImageDimension
    $factor = [Math]::Min([Math]::Max($Scale, 0.01), [Math]::Min($max / $width, $max / $height))
    $transform = [Windows.Graphics.Imaging.BitmapTransform]::new()
    $transform.ScaledWidth = [uint32][Math]::Max(1, [Math]::Floor($width * $factor))
    $transform.ScaledHeight = [uint32][Math]::Max(1, [Math]::Floor($height * $factor))
    $transform.InterpolationMode = [Windows.Graphics.Imaging.BitmapInterpolationMode]::Fant
    $bitmap = Await ($decoder.GetSoftwareBitmapAsync([Windows.Graphics.Imaging.BitmapPixelFormat]::Bgra8, [Windows.Graphics.Imaging.BitmapAlphaMode]::Premultiplied,
        $transform, [Windows.Graphics.Imaging.ExifOrientationMode]::IgnoreExifOrientation, [Windows.Graphics.Imaging.ColorManagementMode]::DoNotColorManage)) ([Windows.Graphics.Imaging.SoftwareBitmap])
    $kx = $width / [double]$transform.ScaledWidth; $ky = $height / [double]$transform.ScaledHeight
    $result = Await ($engine.RecognizeAsync($bitmap)) ([Windows.Media.Ocr.OcrResult])
    $words = New-Object System.Collections.Generic.List[object]
    foreach ($line in $result.Lines) {
        foreach ($word in $line.Words) {
            $r = $word.BoundingRect
            $words.Add([ordered]@{ Text = $word.Text; X = [Math]::Round($r.X * $kx, 1); Y = [Math]::Round($r.Y * $ky, 1); Width = [Math]::Round($r.Width * $kx, 1); Height = [Math]::Round($r.Height * $ky, 1) })
        }
    }
    [ordered]@{ width = $width; words = $words.ToArray() } | ConvertTo-Json -Depth 4 -Compress
}
finally { $stream.Dispose() }
