/*
 * Holds the state of one recording: an order identifier, two optional FFmpeg processes with their
 * input streams and temporary file paths, an active flag, a start time and an encoder name.
 */
using System.Diagnostics;
namespace PackagingRecorderWin.Services;


/// <summary>
/// Models an in-flight multi-camera FFmpeg recording job.
/// </summary>
public sealed class RecordingSession
{
    public string OrderId        { get; set; } = string.Empty;
    /// <summary>
    /// Both processes are nullable, so readers must handle either one being unset.
    /// </summary>
    public Process? FfmpegWide  { get; set; }
    public Process? FfmpegClose { get; set; }
    public Stream   StdinWide    { get; set; }
    public Stream   StdinClose   { get; set; }
    public string WideTempPath  { get; set; } = string.Empty;
    public string CloseTempPath { get; set; } = string.Empty;
    public bool   IsActive      { get; set; } = false;
    public bool   SingleWebcamMode { get; set; } = false;

    public DateTime StartTime   { get; set; }
    /// <summary>
    /// Defaults to FFmpeg's software H.264 encoder.
    /// </summary>
    public string   Encoder     { get; set; } = "libx264";
}
