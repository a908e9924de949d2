using Microsoft.Extensions.Configuration;
using ZXing;

namespace PackagingRecorderWin.Services;

public class QrScanService
{
    private readonly BarcodeReader _reader = new()
    {
        AutoRotate = true,
        Options =
        {
            TryHarder = true,
            PossibleFormats = new[] { BarcodeFormat.QR_CODE, BarcodeFormat.CODE_128, BarcodeFormat.CODE_39, BarcodeFormat.EAN_13, BarcodeFormat.EAN_8, BarcodeFormat.UPC_A, BarcodeFormat.ITF, BarcodeFormat.DATA_MATRIX }
        }
    };
    private readonly int _cooldown, _afterDetection;
    private DateTime _lastAttempt, _lastHit;
    private string? _lastCode;

    /// <summary>NO_SCAN_TIMEOUT: a recording with no new scan for this long is stopped</summary>
    public int NoScanTimeoutMs { get; }

    public QrScanService(IConfiguration config)
    {
        _cooldown = config.GetValue("ScanConfig:SCAN_COOLDOWN", 1000);
        _afterDetection = config.GetValue("ScanConfig:SCAN_COOLDOWN_AFTER_DETECTION", 5000);
        NoScanTimeoutMs = config.GetValue("ScanConfig:NO_SCAN_TIMEOUT", 180000);
    }

    /// <summary>
    /// 쿨다운 중이면 건너뛰고, 인식된 코드를 반환. 같은 코드는 감지 후 쿨다운 동안 무시 (null)
    /// </summary>
    public string? TryScan(Bitmap frame)
    {
        lock (_reader)
        {
            var now = DateTime.Now;
            if ((now - _lastAttempt).TotalMilliseconds < _cooldown) return null;
            _lastAttempt = now;
            var code = _reader.Decode(frame)?.Text?.Trim();
            if (string.IsNullOrEmpty(code) || code == _lastCode && (now - _lastHit).TotalMilliseconds < _afterDetection) return null;
            _lastCode = code;
            _lastHit = now;
            return code;
        }
    }
}
