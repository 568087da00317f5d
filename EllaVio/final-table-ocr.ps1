# Órbita Stream · OCR de Windows para los premios de una mesa final.
# Misma salida que image-ocr.ps1 ({"width","words":[{"Text","X","Y","Width","Height"}]}); la imagen se lee al doble
# de tamaño porque los importes de la mesa final suelen ser texto chico.
param([Parameter(Mandatory = $true)][string]$ImagePath, [string]$Room = 'FinalTable')
& (Join-Path $PSScriptRoot 'image-ocr.ps1') -ImagePath $ImagePath -Scale 2 -Room $Room
exit $LASTEXITCODE
