/*
 * Contract for license activation and checks, each of which is keyed by a machine code string.
 */
namespace PackagingRecorderWin.Services;

public interface ILicenseService
{
    Task<ActivationResult> ActivateLicenseAsync(string licenseKey, string machineCode);
    Task<CheckResult> CheckLicenseAsync(string machineCode);
    string GenerateMachineCode();
}
