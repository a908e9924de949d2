using Microsoft.Extensions.DependencyInjection;
using PackagingRecorderWin.Models.Entities;
using PackagingRecorderWin.Services;

namespace PackagingRecorderWin.Forms;

/// <summary>
/// Ghi hình bằng camera IP của bàn đã chọn (cùng luồng với RecordForm)
/// </summary>
public class RecordIPForm : RecordForm
{
    private readonly IIPCameraService _ipCamera;

    public RecordIPForm(IServiceProvider services) : this(services, services.GetRequiredService<IIPCameraService>()) { }

    private RecordIPForm(IServiceProvider services, IIPCameraService ipCamera) : base(services, ipCamera.Camera, !ipCamera.HasCloseUp)
    {
        _ipCamera = ipCamera;
        Text = "Ghi hình (IP)";
    }

    protected override (string? wide, string? close) CameraInputs(PackagingStation station) => _ipCamera.GetInputs(station);
}
