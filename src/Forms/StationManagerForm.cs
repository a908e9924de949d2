/*
 * Lists the packaging stations stored through AppDbContext in a read-only grid and lets the user
 * add, edit, activate or deactivate, and delete them. LoadStationsAsync reads every station, keeps
 * the list in _allStations for in-memory search, and binds it to the grid through _bindingSource.
 * The grid rows are the entity objects the shared context tracks, so each change handler edits
 * them, saves, and then reloads. Adding a station, or switching one to active, first calls
 * CanAddOrActivateStation, which compares the database count of active stations with the license's
 * MaxStations. When a save fails, each handler puts the tracked entity back so a later
 * SaveChangesAsync does not resend the change.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PackagingRecorderWin.Data;
using PackagingRecorderWin.Models.Entities;
using PackagingRecorderWin.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PackagingRecorderWin.Forms
{
    /// <summary>
    /// Form quản lý bàn đóng gói: hiển thị danh sách, thêm/sửa/xóa/tắt bàn.
    /// </summary>
    public class StationManagerForm : Form
    {
        private readonly IServiceProvider _services;
        private readonly ILicenseService _licenseService;
        private readonly AppDbContext _dbContext;
        private DataGridView dgvStations;
        private BindingSource _bindingSource;
        /// <summary>
        /// Unfiltered list from the last load. SearchStations filters this list instead of querying
        /// again, so search only sees data as of the last load or change.
        /// </summary>
        private List<PackagingStation> _allStations;
        private Button btnAdd, btnEdit, btnDelete, btnToggleStatus, btnRefresh;
        private TextBox txtSearch;
        private Label lblTitle;

        /// <summary>
        /// The license service and context come from the provider. Stations are loaded on the
        /// form's Load event rather than here, so the grid already exists when it is bound.
        /// </summary>
        public StationManagerForm(IServiceProvider services)
        {
            _services = services;
            _licenseService = services.GetRequiredService<ILicenseService>();
            _dbContext = services.GetRequiredService<AppDbContext>();

            InitializeComponent();
            this.Load += async (s, e) => await LoadStationsAsync();
        }

        /// <summary>
        /// Builds two rows: an auto-sized toolbar and a grid that fills the rest.
        /// AutoGenerateColumns is off, so columns are declared by hand and bound by
        /// DataPropertyName. CellFormatting turns IsActive into green or gray text and shows a null
        /// ModifiedDate as blank. DataError is suppressed, so a bad cell value does not throw.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "Quản lý bàn đóng gói";
            this.Size = new Size(950, 550);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(245, 245, 245);

            // Bố cục chính
            var mainLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(0)
            };
            mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // Thanh công cụ trên
            var toolbarPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Padding = new Padding(5),
                AutoSize = true
            };

            // Tiêu đề
            lblTitle = new Label
            {
                Text = "📦 Danh sách bàn đóng gói",
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                AutoSize = true,
                Margin = new Padding(0, 5, 20, 0)
            };
            toolbarPanel.Controls.Add(lblTitle);

            // Ô tìm kiếm
            txtSearch = new TextBox
            {
                AccessibleName = "🔍 Tìm kiếm theo tên hoặc IP",
                Width = 200,
                Margin = new Padding(0, 3, 10, 0)
            };
            txtSearch.TextChanged += (s, e) => SearchStations(txtSearch.Text);
            toolbarPanel.Controls.Add(txtSearch);

            // Nút Làm mới
            btnRefresh = new Button { Text = "🔄 Làm mới", Width = 100 };
            btnRefresh.Click += async (s, e) => await LoadStationsAsync();
            toolbarPanel.Controls.Add(btnRefresh);

            // Nút Thêm mới
            btnAdd = new Button { Text = "➕ Thêm mới", Width = 100 };
            btnAdd.Click += async (s, e) => await AddStation();
            toolbarPanel.Controls.Add(btnAdd);

            // Nút Sửa
            btnEdit = new Button { Text = "✏\uFE0F Sửa", Width = 80 };
            btnEdit.Click += async (s, e) => await EditStation();
            toolbarPanel.Controls.Add(btnEdit);

            // Nút Bật/Tắt
            btnToggleStatus = new Button { Text = "🔘 Bật/Tắt", Width = 90 };
            btnToggleStatus.Click += async (s, e) => await ToggleStatus();
            toolbarPanel.Controls.Add(btnToggleStatus);

            // Nút Xóa
            btnDelete = new Button { Text = "🗑\uFE0F Xóa", Width = 80 };
            btnDelete.Click += async (s, e) => await DeleteStation();
            toolbarPanel.Controls.Add(btnDelete);

            mainLayout.Controls.Add(toolbarPanel, 0, 0);

            // DataGridView
            dgvStations = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = SystemColors.Window,
                AutoGenerateColumns = false
            };

            // Cấu hình cột với DataPropertyName để hỗ trợ Binding
            dgvStations.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Id",
                HeaderText = "ID",
                DataPropertyName = "Id",
                Width = 50
            });
            dgvStations.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "StationName",
                HeaderText = "Tên bàn",
                DataPropertyName = "StationName"
            });
            dgvStations.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Location",
                HeaderText = "Vị trí",
                DataPropertyName = "Location"
            });
            dgvStations.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "IPAddress",
                HeaderText = "Địa chỉ IP",
                DataPropertyName = "IPAddress"
            });
            dgvStations.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "IsActive",
                HeaderText = "Trạng thái",
                DataPropertyName = "IsActive"
            });
            dgvStations.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "CreatedDate",
                HeaderText = "Ngày tạo",
                DataPropertyName = "CreatedDate"
            });
            dgvStations.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "ModifiedDate",
                HeaderText = "Sửa lần cuối",
                DataPropertyName = "ModifiedDate"
            });

            // Xử lý hiển thị text cho cột IsActive và Date
            dgvStations.CellFormatting += (s, e) =>
            {
                if (dgvStations.Columns[e.ColumnIndex].Name == "IsActive")
                {
                    if (e.Value is bool val)
                    {
                        e.Value = val ? "● Hoạt động" : "○ Ngừng";
                        e.CellStyle.ForeColor = val ? Color.Green : Color.Gray;
                        e.FormattingApplied = true;
                    }
                }
                else if (dgvStations.Columns[e.ColumnIndex].Name == "ModifiedDate")
                {
                    if (e.Value == null || e.Value == DBNull.Value)
                    {
                        e.Value = "";
                        e.FormattingApplied = true;
                    }
                }
            };

            dgvStations.DataError += (s, e) => { e.ThrowException = false; };
            mainLayout.Controls.Add(dgvStations, 0, 1);

            this.Controls.Add(mainLayout);
        }

        private async Task<int> GetActiveStationCount()
        {
            // Counts rows in the database, so an unsaved IsActive change on a tracked entity is
            // not included.
            return await _dbContext.PackagingStations.CountAsync(s => s.IsActive);
        }

        /// <summary>
        /// Returns true only while the active count is strictly below the limit. For example, with
        /// MaxStations 3, two active stations gives true and three gives false. The license is
        /// queried again on every call.
        /// </summary>
        private async Task<bool> CanAddOrActivateStation()
        {
            var machineCode = _licenseService.GenerateMachineCode();
            var result = await _licenseService.CheckLicenseAsync(machineCode);
            int maxStations = result.MaxStations;
            int activeCount = await GetActiveStationCount();
            return activeCount < maxStations;
        }

        private async Task LoadStationsAsync()
        {
            try
            {
                // Newest first by CreatedDate.
                var stations = await _dbContext.PackagingStations
                    .OrderByDescending(s => s.CreatedDate)
                    .ToListAsync();

                _allStations = stations;
                var bindingList = new BindingList<PackagingStation>(stations);
                _bindingSource = new BindingSource(bindingList, "");
                // Setting the source to null first makes the grid drop the old binding before it
                // takes the new BindingSource.
                dgvStations.DataSource = null;
                dgvStations.DataSource = _bindingSource;
                dgvStations.Refresh();

                lblTitle.Text = $"📦 Danh sách bàn đóng gói ({stations.Count})";
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Lỗi tải dữ liệu: {ex.Message}", "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Case-sensitive substring match on name or IP over _allStations. Only the BindingSource's
        /// data is replaced, so the grid stays bound to the same source. An empty or whitespace
        /// keyword restores the full list. Runs on every keystroke and does nothing before the
        /// first successful load.
        /// </summary>
        private void SearchStations(string keyword)
        {
            if (_bindingSource == null || _allStations == null) return;

            if (string.IsNullOrWhiteSpace(keyword))
            {
                _bindingSource.DataSource = new BindingList<PackagingStation>(_allStations); // Reset filter
                return;
            }

            var filtered = _allStations.Where(s =>
                s.StationName.Contains(keyword) ||
                s.IPAddress.Contains(keyword)).ToList();

            _bindingSource.DataSource = new BindingList<PackagingStation>(filtered);
        }

        private async Task AddStation()
        {
            using var dialog = new StationEditDialog();
            // The limit is checked only after the dialog closes, so anything the user entered is
            // discarded when the limit is already reached.
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                // Kiểm tra license khi thêm bàn mới
                if (!await CanAddOrActivateStation())
                {
                    // The license is queried again here only to show the limit in the message.
                    var result = await _licenseService.CheckLicenseAsync(_licenseService.GenerateMachineCode());
                    MessageBox.Show($"Đã đạt giới hạn số bàn ({result.MaxStations}). Vui lòng nâng cấp license để thêm bàn mới.", "Giới hạn", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var station = dialog.GetStation();
                _dbContext.PackagingStations.Add(station);
                try
                {
                    await _dbContext.SaveChangesAsync();
                    await LoadStationsAsync();
                    MessageBox.Show("Đã thêm bàn thành công!", "Thành công", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    // Detaching drops the pending insert, so the next SaveChangesAsync from
                    // another action does not try to insert this station again.
                    _dbContext.Entry(station).State = EntityState.Detached;
                    MessageBox.Show($"Lỗi khi lưu: {ex.Message}", "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private async Task EditStation()
        {
            if (dgvStations.CurrentRow == null)
            {
                MessageBox.Show("Vui lòng chọn một bàn để sửa.", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // DataBoundItem is the tracked entity itself, so UpdateStation writes straight into
            // the context's change tracking.
            var station = (PackagingStation)dgvStations.CurrentRow.DataBoundItem;
            if (station == null) return;

            // Captured before the dialog runs, so only an inactive-to-active change triggers the
            // license check. Deactivating or other edits skip it.
            var oldActive = station.IsActive;
            using var dialog = new StationEditDialog(station);
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                dialog.UpdateStation(station);

                // Nếu bàn được kích hoạt (từ không hoạt động sang hoạt động)
                if (station.IsActive && !oldActive)
                {
                    if (!await CanAddOrActivateStation())
                    {
                        // Reloading from the database discards all of the dialog's edits, not only
                        // IsActive, so nothing stays pending for a later save.
                        await _dbContext.Entry(station).ReloadAsync();
                        var result = await _licenseService.CheckLicenseAsync(_licenseService.GenerateMachineCode());
                        MessageBox.Show($"Không thể kích hoạt bàn vì đã đạt giới hạn số bàn hoạt động ({result.MaxStations}).", "Giới hạn", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }

                try
                {
                    await _dbContext.SaveChangesAsync();
                    await LoadStationsAsync();
                    MessageBox.Show("Đã cập nhật bàn thành công!", "Thành công", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    // Copies the values loaded from the database back onto the entity, so the
                    // failed edit is not sent again by the next save.
                    _dbContext.Entry(station).CurrentValues.SetValues(_dbContext.Entry(station).OriginalValues);
                    MessageBox.Show($"Lỗi khi lưu: {ex.Message}", "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private async Task ToggleStatus()
        {
            if (dgvStations.CurrentRow == null)
            {
                MessageBox.Show("Vui lòng chọn một bàn.", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var station = (PackagingStation)dgvStations.CurrentRow.DataBoundItem;
            if (station == null) return;

            // Only activation needs the license check. The check runs before the confirmation
            // prompt, so the user is not asked to confirm a change that would then be refused.
            var newStatus = !station.IsActive;
            if (newStatus && !station.IsActive)
            {
                if (!await CanAddOrActivateStation())
                {
                    var result = await _licenseService.CheckLicenseAsync(_licenseService.GenerateMachineCode());
                    MessageBox.Show($"Không thể bật bàn vì đã đạt giới hạn số bàn ({result.MaxStations}).", "Giới hạn", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            var confirmResult = MessageBox.Show($"Bạn có muốn {(newStatus ? "bật" : "tắt")} bàn '{station.StationName}' không?",
                "Xác nhận", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirmResult != DialogResult.Yes) return;

            station.IsActive = newStatus;
            // Stamped with local time.
            station.ModifiedDate = DateTime.Now;

            try
            {
                await _dbContext.SaveChangesAsync();
                await LoadStationsAsync();
                MessageBox.Show($"Đã {(newStatus ? "kích hoạt" : "vô hiệu hóa")} bàn thành công.",
                    "Thành công", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Restores the database-loaded values so the failed toggle is not resent with the
                // next save.
                _dbContext.Entry(station).CurrentValues.SetValues(_dbContext.Entry(station).OriginalValues);
                MessageBox.Show($"Lỗi khi cập nhật trạng thái: {ex.Message}", "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async Task DeleteStation()
        {
            if (dgvStations.CurrentRow == null)
            {
                MessageBox.Show("Vui lòng chọn một bàn để xóa.", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var station = (PackagingStation)dgvStations.CurrentRow.DataBoundItem;
            if (station == null) return;

            try
            {
                // Kiểm tra nếu bàn đang có phiên ghi hình đang hoạt động
                bool hasActiveSession = await _dbContext.PackagingSessions
                    .AnyAsync(s => s.StationId == station.Id && s.Status == PackagingStatus.Recording);
                if (hasActiveSession)
                {
                    MessageBox.Show("Không thể xóa bàn đang có phiên ghi hình đang hoạt động.", "Cảnh báo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var confirm = MessageBox.Show($"Bạn có chắc chắn muốn xóa bàn '{station.StationName}'?\nHành động này không thể khôi phục.",
                    "Xác nhận xóa", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (confirm != DialogResult.Yes) return;

                _dbContext.PackagingStations.Remove(station);
                await _dbContext.SaveChangesAsync();
                await LoadStationsAsync();
                MessageBox.Show("Đã xóa bàn thành công.", "Thành công", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Setting the state to Unchanged cancels the pending delete so later saves do not
                // retry it. This catch also handles a failure of the session query, before Remove
                // has been called.
                _dbContext.Entry(station).State = EntityState.Unchanged;
                MessageBox.Show($"Lỗi khi xóa: {ex.Message}", "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
