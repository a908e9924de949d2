using System.Media;

namespace PackagingRecorderWin.Services;

/// <summary>
/// 이벤트 알림음 (Windows 시스템 사운드)
/// </summary>
public class SoundService
{
    public void PlayScan() => SystemSounds.Beep.Play();
    public void PlaySuccess() => SystemSounds.Asterisk.Play();
    public void PlayError() => SystemSounds.Hand.Play();
}
