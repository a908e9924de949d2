/*
 * A modal license dialog shows the vendor details from configuration, this machine's code, the
 * current license state and a key entry box. The machine code is written into its text box once,
 * on Load. Status checks and activation then read it back from that box. Checks and activations go
 * through the injected license service. A check that reports valid but has zero limits falls back
 * to the last check with positive limits.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PackagingRecorderWin.Services;
using Microsoft.Extensions.Configuration;
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;

namespace PackagingRecorderWin.Forms
{
    public class LicenseForm : Form
    {
        private readonly ILicenseService _licenseService;
        private readonly ILogger<LicenseForm> _logger;
        private readonly IConfiguration _config;
        private TextBox txtMachineCode;
        private Button btnCopy;
        private Label lblStatus;
        private RichTextBox txtDetails;
        private TextBox txtLicenseKey;
        private Button btnActivate;
        private Button btnCheckStatus;
        private Label lblCompanyValue;
        private Label lblSupportValue;
        private Label lblVersionValue;
        /// <summary>
        /// Last check result whose MaxMachines and MaxStations were both positive. It is set only
        /// in CheckStatus and lives as long as this form.
        /// </summary>
        private CheckResult? _lastValidResult;

        /// <summary>
        /// GetRequiredService throws if a service is not registered, so the form cannot be built
        /// without all three.
        /// </summary>
        public LicenseForm(IServiceProvider services)
        {
            _licenseService = services.GetRequiredService<ILicenseService>();
            _logger = services.GetRequiredService<ILogger<LicenseForm>>();
            _config = services.GetRequiredService<IConfiguration>();
            InitializeComponent();
            // InitializeComponent must run first, because LoadLicenseInfo writes into the labels
            // and text boxes it creates.
            Load += async (s, e) => await LoadLicenseInfo();
        }

        /// <summary>
        /// Group widths use ClientSize minus 40, so Size has to be assigned before them for the
        /// widths to match the 750-pixel window.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "Quản lý License";
            Size = new Size(750, 750);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            BackColor = Color.FromArgb(245, 245, 245);
            Font = new Font("Segoe UI", 9F);

            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                Padding = new Padding(15),
                AutoScroll = true,
                WrapContents = false
            };

            // Group 1
            var group1 = new GroupBox
            {
                Text = "📦 THÔNG TIN PHẦN MỀM",
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Width = ClientSize.Width - 40,
                Height = 115,
                AutoSize = false
            };
            var layout1 = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 3,
                Padding = new Padding(5)
            };
            layout1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120F));
            layout1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (int i = 0; i < 3; i++) { layout1.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F)); }

            var labelCompany = new Label { Text = "Công ty:", Font = new Font("Segoe UI", 9F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleRight, Dock = DockStyle.Fill };
            layout1.Controls.Add(labelCompany, 0, 0);
            lblCompanyValue = new Label { Text = "", Font = new Font("Segoe UI", 9F), TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.Fill };
            layout1.Controls.Add(lblCompanyValue, 1, 0);

            var labelSupport = new Label { Text = "Hỗ trợ:", Font = new Font("Segoe UI", 9F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleRight, Dock = DockStyle.Fill };
            layout1.Controls.Add(labelSupport, 0, 1);
            lblSupportValue = new Label { Text = "", Font = new Font("Segoe UI", 9F), TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.Fill };
            layout1.Controls.Add(lblSupportValue, 1, 1);
            

            var labelVersion = new Label { Text = "Phiên bản:", Font = new Font("Segoe UI", 9F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleRight, Dock = DockStyle.Fill };
            layout1.Controls.Add(labelVersion, 0, 2);
            lblVersionValue = new Label { Text = "", Font = new Font("Segoe UI", 9F), TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.Fill };
            layout1.Controls.Add(lblVersionValue, 1, 2);
            
            group1.Controls.Add(layout1);
            panel.Controls.Add(group1);

            // Group 2
            var group2 = new GroupBox
            {
                Text = "🖥️ THÔNG TIN MÁY",
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Width = ClientSize.Width - 40,
                Height = 90,
                AutoSize = false
            };
            var layout2 = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(5)
            };
            layout2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout2.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100F));
            
            txtMachineCode = new TextBox { ReadOnly = true, BackColor = Color.FromArgb(240, 240, 240), Font = new Font("Consolas", 9F), Dock = DockStyle.Fill };
            btnCopy = new Button { Text = "Sao chép", FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(0, 120, 215), ForeColor = Color.White, Dock = DockStyle.Fill };
            btnCopy.Click += (s, e) => CopyMachineCode();

            layout2.Controls.Add(txtMachineCode, 0, 0);
            layout2.Controls.Add(btnCopy, 1, 0);
            group2.Controls.Add(layout2);
            panel.Controls.Add(group2);

            // Group 3
            var group3 = new GroupBox
            {
                Text = "🔑 TRẠNG THÁI LICENSE",
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Width = ClientSize.Width - 40,
                Height = 220,
                AutoSize = false
            };
            var layout3 = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                Padding = new Padding(5)
            };
            layout3.Controls.Add(new Label { Text = "Trạng thái:", Font = new Font("Segoe UI", 9F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleRight }, 0, 0);
            lblStatus = new Label { Text = "Đang kiểm tra...", Font = new Font("Segoe UI", 9F, FontStyle.Bold), Dock = DockStyle.Fill };
            layout3.Controls.Add(lblStatus, 1, 0);
            layout3.Controls.Add(new Label { Text = "Chi tiết:", Font = new Font("Segoe UI", 9F, FontStyle.Bold), TextAlign = ContentAlignment.TopRight }, 0, 1);
            txtDetails = new RichTextBox { ReadOnly = true, BackColor = Color.FromArgb(250, 250, 250), BorderStyle = BorderStyle.FixedSingle, Font = new Font("Consolas", 9F), Dock = DockStyle.Fill, Height = 120 };
            layout3.Controls.Add(txtDetails, 1, 1);
            group3.Controls.Add(layout3);
            panel.Controls.Add(group3);

            // Group 4
            var group4 = new GroupBox
            {
                Text = "✨ KÍCH HOẠT LICENSE MỚI",
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Width = ClientSize.Width - 40,
                Height = 150,
                AutoSize = false
            };
            var layout4 = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                Padding = new Padding(5)
            };
            layout4.Controls.Add(new Label { Text = "License Key:", Font = new Font("Segoe UI", 9F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleRight }, 0, 0);
            txtLicenseKey = new TextBox { Font = new Font("Consolas", 9F), Dock = DockStyle.Fill };
            layout4.Controls.Add(txtLicenseKey, 1, 0);
            btnActivate = new Button { Text = "Kích hoạt", Width = 120, Height = 35, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(40, 167, 69), ForeColor = Color.White, Anchor = AnchorStyles.None };
            btnActivate.Click += async (s, e) => await ActivateLicense();
            var panelActivate = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(0, 10, 0, 0) };
            panelActivate.Controls.Add(btnActivate);
            layout4.Controls.Add(panelActivate, 1, 1);
            group4.Controls.Add(layout4);
            panel.Controls.Add(group4);

            // Nút Kiểm tra
            var btnPanel = new FlowLayoutPanel
            {
                Width = ClientSize.Width - 40,
                Height = 60,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(0, 10, 0, 0)
            };
            btnCheckStatus = new Button { Text = "Kiểm tra trạng thái", Width = 150, Height = 35, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(23, 162, 184), ForeColor = Color.White };
            btnCheckStatus.Click += async (s, e) => await CheckStatus();
            btnPanel.Controls.Add(btnCheckStatus);
            panel.Controls.Add(btnPanel);

            Controls.Add(panel);
        }

        private async Task LoadLicenseInfo()
        {
            try
            {
                // The ?? fallback applies only when a key is missing, because a missing key reads
                // as null. A key set to an empty string leaves the label blank.
                lblCompanyValue.Text = _config["Company:Name"] ?? "Example Software Ltd.";
                lblSupportValue.Text = _config["Company:Support"] ?? "Hotline KD/KT: 000.000.0000 - 000.000.0001 - Email: support@vendor.example";
                lblVersionValue.Text = Application.ProductVersion ?? "1.2.0";

                // This has to happen before CheckStatus, because CheckStatus and ActivateLicense
                // take the machine code from this text box and not from the service.
                string machineCode = _licenseService.GenerateMachineCode();
                txtMachineCode.Text = machineCode;

                await CheckStatus();
            }
            catch (Exception ex)
            {
                // CheckStatus catches its own errors, so this mainly reports failures in
                // configuration reads or machine code generation.
                _logger.LogError(ex, "Lỗi tải thông tin license");
                MessageBox.Show("Lỗi tải thông tin: " + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Only called for results that CheckStatus treats as valid, so the status is always shown
        /// as valid here. The expiry date is formatted day/month/year.
        /// </summary>
        private void DisplayLicenseInfo(CheckResult result)
        {
            lblStatus.Text = "✅ HỢP LỆ";
            lblStatus.ForeColor = Color.Green;
            string details = $"Khách hàng: {result.CustomerName}\n";
            details += $"License Key: {result.LicenseKey}\n";
            details += $"Ngày hết hạn: {result.ExpiryDate:dd/MM/yyyy}\n";
            details += $"Còn lại: {result.DaysRemaining} ngày\n";
            details += $"Số máy tối đa: {result.MaxMachines}\n";
            details += $"Số bàn tối đa: {result.MaxStations}\n";
            details += $"Chế độ: {(result.IsOffline ? "Offline (cache)" : "Online")}";
            txtDetails.Text = details;
        }

        private async Task CheckStatus()
        {
            try
            {
                // Disabling the button keeps a click from starting a second check while one is
                // still awaiting.
                btnCheckStatus.Enabled = false;
                btnCheckStatus.Text = "Đang kiểm tra...";

                string machineCode = txtMachineCode.Text;
                var result = await _licenseService.CheckLicenseAsync(machineCode);
                if (result.IsValid)
                {
                    // Kiểm tra hợp lệ: MaxMachines > 0 và MaxStations > 0
                    if (result.MaxMachines <= 0 || result.MaxStations <= 0)
                    {
                        // Nếu dữ liệu trả về không hợp lệ, dùng cache nếu có
                        if (_lastValidResult != null && _lastValidResult.IsValid && _lastValidResult.MaxMachines > 0 && _lastValidResult.MaxStations > 0)
                        {
                            result = _lastValidResult;
                            MessageBox.Show("Dữ liệu license trả về không hợp lệ (số máy/bàn = 0).\nĐang sử dụng thông tin cache cũ.", "Cảnh báo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        else
                        {
                            MessageBox.Show("Dữ liệu license trả về không hợp lệ (số máy/bàn = 0).\nVui lòng kiểm tra lại kết nối hoặc license.", "Lỗi dữ liệu", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                    DisplayLicenseInfo(result);
                    // Nếu hợp lệ, lưu cache
                    if (result.MaxMachines > 0 && result.MaxStations > 0)
                    {
                        // Stores a result only when both limits are positive, so a zero-limit
                        // response never replaces a good cached one.
                        _lastValidResult = result;
                    }
                }
                else
                {
                    // No cache fallback here: an invalid result always shows red and the service
                    // message.
                    lblStatus.Text = "❌ KHÔNG HỢP LỆ";
                    lblStatus.ForeColor = Color.Red;
                    txtDetails.Text = result.Message;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Lỗi kiểm tra license");
                lblStatus.Text = "⚠️ LỖI KIỂM TRA";
                lblStatus.ForeColor = Color.Orange;
                txtDetails.Text = "Lỗi: " + ex.Message;
            }
            finally
            {
                // Runs on success and on error, so the button is always re-enabled.
                btnCheckStatus.Enabled = true;
                btnCheckStatus.Text = "Kiểm tra trạng thái";
            }
        }

        private async Task ActivateLicense()
        {
            // Leading and trailing spaces are trimmed, so a key made only of whitespace is
            // rejected by the empty check.
            string licenseKey = txtLicenseKey.Text.Trim();
            if (string.IsNullOrEmpty(licenseKey))
            {
                MessageBox.Show("Vui lòng nhập License Key.", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // If LoadLicenseInfo failed before filling the box, an empty machine code is sent to
            // the service.
            string machineCode = txtMachineCode.Text;
            btnActivate.Enabled = false;
            btnActivate.Text = "Đang xử lý...";

            try
            {
                var result = await _licenseService.ActivateLicenseAsync(licenseKey, machineCode);
                if (result.IsSuccess)
                {
                    MessageBox.Show($"Kích hoạt thành công!\n{result.Message}\nHạn đến: {result.ExpiryDate:dd/MM/yyyy}", "Thành công", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // CheckStatus handles its own exceptions, so the key box is cleared even if
                    // the recheck fails.
                    await CheckStatus();
                    txtLicenseKey.Clear();
                }
                else
                {
                    MessageBox.Show("Kích hoạt thất bại:\n" + result.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Lỗi kích hoạt license");
                MessageBox.Show("Lỗi kích hoạt: " + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                btnActivate.Enabled = true;
                btnActivate.Text = "Kích hoạt";
            }
        }

        private void CopyMachineCode()
        {
            // Clipboard.SetText throws on an empty string, so nothing is copied until a machine
            // code is shown.
            if (!string.IsNullOrEmpty(txtMachineCode.Text))
            {
                Clipboard.SetText(txtMachineCode.Text);
                MessageBox.Show("Đã copy mã máy vào clipboard.", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
