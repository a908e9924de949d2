using System.Media;

namespace PackagingRecorderWin.Services;

public class SoundService
{
    public void PlayScan() => Play(SystemSounds.Beep);
    public void PlaySuccess() => Play(SystemSounds.Asterisk);
    public void PlayError() => Play(SystemSounds.Hand);

    // Mono: 사운드 장치가 없으면 재생 스레드가 CPU를 계속 점유 -> Windows에서만
    private static void Play(SystemSound sound)
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) sound.Play();
    }
}
