/*
 * Uses FFmpeg processes as camera inputs. Each input gets a decoder process whose raw BGR frames
 * are read on a background thread. Every frame is written to the active recording encoder, and at
 * most ten a second are turned into bitmaps for FrameReceived. StartRecording installs a
 * RecordingSession holding one or two encoder processes fed through stdin. _lock guards that
 * reference and the decoder list, so a frame write never overlaps the closing of a session's
 * streams. StopRecordingAsync closes the encoders and waits for them to exit, and Stop also kills
 * the decoders.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace PackagingRecorderWin.Services;

/// <summary>
/// 카메라 = FFmpeg 입력 (dshow, rtsp/http URL, 파일). BGR24 프레임을 미리보기로 넘기고 녹화 중이면 인코더 stdin에 쓴다
/// </summary>
public class CameraService
{
    public const int Width = 1280, Height = 720;
    /// <summary>
    /// One 1280×720 frame at 3 bytes per pixel is 2,764,800 bytes.
    /// </summary>
    private const int FrameBytes = Width * Height * 3;

    private readonly ILogger<CameraService> _logger;
    private readonly string _ffmpeg, _preset;
    private readonly int _fps, _crf;
    private readonly object _lock = new();
    private readonly List<Process> _decoders = new();
    private RecordingSession? _rec;

    /// <summary>(isCloseUp, frame) ≤ 10/s per camera; the handler owns the frame and disposes it</summary>
    public event Action<bool, Bitmap>? FrameReceived;

    public CameraService(IConfiguration config, ILogger<CameraService> logger)
    {
        _logger = logger;
        _ffmpeg = config["FFmpeg:Path"] ?? "ffmpeg";
        _fps = config.GetValue("VideoEncoding:FrameRate", 25);
        _crf = config.GetValue("VideoEncoding:CRF", 28);
        _preset = config["VideoEncoding:Preset"] ?? "ultrafast";
    }

    public void StartPreview(string wideInput, string? closeInput)
    {
        Read(wideInput, false);
        if (!string.IsNullOrWhiteSpace(closeInput)) Read(closeInput!, true);
    }

    private void Read(string input, bool closeUp)
    {
        // Scales the input to fit inside 1280×720 while keeping the aspect ratio, pads and centres
        // it, fixes the configured fps and streams raw bgr24 to stdout, so every frame has a known
        // byte size. The input text is inserted as given, so it carries its own input options.
        var p = Run($"{input} -an -vf scale={Width}:{Height}:force_original_aspect_ratio=decrease,pad={Width}:{Height}:-1:-1,fps={_fps} -pix_fmt bgr24 -f rawvideo -", false);
        lock (_lock) _decoders.Add(p);
        new Thread(() =>
        {
            var buf = new byte[FrameBytes];
            var stdout = p.StandardOutput.BaseStream;
            int shown = 0;
            while (true)
            {
                // Keeps reading until a full frame is in buf, because a pipe read can return fewer
                // bytes. A read of zero or less means the decoder has ended, and the thread exits.
                for (int n = 0, r; n < FrameBytes; n += r)
                    if ((r = stdout.Read(buf, n, FrameBytes - n)) <= 0) { _logger.LogInformation("Camera input ended: {Input}", input); return; }
                lock (_lock)
                {
                    var s = _rec;
                    // Wide frames go to the wide encoder and close-up frames to the close-up
                    // encoder. With no session nothing is written. Because the write holds _lock,
                    // StopRecordingAsync cannot detach the session mid-write.
                    try { (closeUp ? s?.StdinClose : s?.StdinWide)?.Write(buf, 0, FrameBytes); }
                    catch (IOException ex) { _logger.LogWarning(ex, "Encoder write"); }
                }
                // 미리보기/스캔용 Bitmap은 최대 10장/초
                if (Environment.TickCount - shown < 100) continue;
                // Bitmaps are produced only when 100 ms or more of TickCount have passed since the
                // last one. Frames skipped here have still been encoded above.
                shown = Environment.TickCount;
                var bmp = new Bitmap(Width, Height, PixelFormat.Format24bppRgb);
                var data = bmp.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly, bmp.PixelFormat);
                Marshal.Copy(buf, 0, data.Scan0, FrameBytes);
                bmp.UnlockBits(data);
                // With no subscriber the bitmap is disposed here; otherwise the handler owns it.
                if (FrameReceived is { } h) h(closeUp, bmp); else bmp.Dispose();
            }
        }) { IsBackground = true }.Start();
    }

    /// <summary>closeOutPath null = single webcam mode; container from the extension (.avi)</summary>
    public void StartRecording(string wideOutPath, string? closeOutPath)
    {
        // A previous recording is finished without waiting, before the new session is built.
        _ = StopRecordingAsync();
        var s = new RecordingSession();
        s.FfmpegWide = Encoder(wideOutPath, s.Encoder);
        s.StdinWide = s.FfmpegWide.StandardInput.BaseStream;
        if (closeOutPath != null)
        {
            s.FfmpegClose = Encoder(closeOutPath, s.Encoder);
            s.StdinClose = s.FfmpegClose.StandardInput.BaseStream;
        }
        // The session is published under the lock only after its encoders have started, so reader
        // threads never see a partly built session.
        lock (_lock) _rec = s;
    }

    public async Task StopRecordingAsync()
    {
        RecordingSession? s;
        lock (_lock) { s = _rec; _rec = null; }
        if (s != null) await Finish(s);
    }

    private Task Finish(RecordingSession s)
    {
        // stdin EOF -> FFmpeg writes the trailer and exits
        s.StdinWide.Close();
        s.StdinClose?.Close();
        // The waits run on a pool thread so callers can await them without blocking.
        return Task.Run(() => { s.FfmpegWide!.WaitForExit(); s.FfmpegClose?.WaitForExit(); });
    }

    public void Stop()
    {
        _ = StopRecordingAsync();
        lock (_lock)
        {
            foreach (var p in _decoders)
                try { p.Kill(); } catch { }
            _decoders.Clear();
        }
    }

    private Process Encoder(string outPath, string encoder) =>
        Run($"-y -f rawvideo -pix_fmt bgr24 -s {Width}x{Height} -framerate {_fps} -i - -c:v {encoder} -preset {_preset} -crf {_crf} -pix_fmt yuv420p \"{outPath}\"", true);

    /// <summary>
    /// With stdin true, stdin is redirected (encoder); with false, stdout is redirected (decoder).
    /// Stderr is always read asynchronously into the log, which keeps that pipe from filling.
    /// </summary>
    private Process Run(string args, bool stdin)
    {
        var p = new Process
        {
            StartInfo = new ProcessStartInfo(_ffmpeg, "-hide_banner -loglevel error " + args)
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = stdin, RedirectStandardOutput = !stdin, RedirectStandardError = true }
        };
        p.ErrorDataReceived += (s, e) => { if (e.Data != null) _logger.LogWarning("ffmpeg: {Line}", e.Data); };
        p.Start();
        p.BeginErrorReadLine();
        return p;
    }
}
