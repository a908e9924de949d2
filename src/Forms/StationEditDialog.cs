/*
 * Dialog for adding or editing a packing station. When given a station it prefills the fields;
 * otherwise it starts empty and active. Closing with OK is blocked while the name is blank, so a
 * caller that gets DialogResult.OK can read the values. GetStation builds a new entity from the
 * fields and UpdateStation copies them onto an existing one, both through Apply.
 */
using PackagingRecorderWin.Models.Entities;

namespace PackagingRecorderWin.Forms;

public class StationEditDialog : Form
{
    private readonly TextBox txtName = new() { Width = 250 };
    private readonly TextBox txtLocation = new() { Width = 250 };
    private readonly TextBox txtIPAddress = new() { Width = 250 };
    private readonly CheckBox chkActive = new() { Text = "Hoạt động", Checked = true, AutoSize = true };

    public StationEditDialog() : this(null) { }

    public StationEditDialog(PackagingStation? station)
    {
        Text = station == null ? "Thêm bàn mới" : "Sửa bàn";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        // Two columns and no explicit cell positions, so each AddRow call fills one row, label
        // first and control second.
        var layout = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(10) };
        AddRow(layout, "Tên bàn:", txtName);
        AddRow(layout, "Vị trí:", txtLocation);
        AddRow(layout, "Địa chỉ IP:", txtIPAddress);
        AddRow(layout, "", chkActive);
        var btnOk = new Button { Text = "Lưu", DialogResult = DialogResult.OK };
        var btnCancel = new Button { Text = "Hủy", DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { AutoSize = true };
        buttons.Controls.AddRange(new Control[] { btnOk, btnCancel });
        AddRow(layout, "", buttons);
        Controls.Add(layout);
        // Enter triggers the save button and Escape the cancel button; both close the dialog
        // through their DialogResult.
        AcceptButton = btnOk;
        CancelButton = btnCancel;

        if (station != null)
        {
            txtName.Text = station.StationName;
            txtLocation.Text = station.Location;
            txtIPAddress.Text = station.IPAddress;
            chkActive.Checked = station.IsActive;
        }

        // Validation runs in FormClosing because the buttons close the dialog on their own. With
        // OK and a blank or whitespace-only name, the close is cancelled and the dialog stays
        // open. Any other result skips the check.
        FormClosing += (s, e) =>
        {
            if (DialogResult == DialogResult.OK && string.IsNullOrWhiteSpace(txtName.Text))
            {
                MessageBox.Show("Vui lòng nhập tên bàn.", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                e.Cancel = true;
            }
        };
    }

    private static void AddRow(TableLayoutPanel layout, string label, Control control)
    {
        layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
        layout.Controls.Add(control);
    }

    public PackagingStation GetStation()
    {
        // CreatedDate is stamped here; Id is left at its default.
        var station = new PackagingStation { CreatedDate = DateTime.Now };
        Apply(station);
        return station;
    }

    public void UpdateStation(PackagingStation station)
    {
        Apply(station);
        // Only an update stamps ModifiedDate; CreatedDate is left untouched.
        station.ModifiedDate = DateTime.Now;
    }

    private void Apply(PackagingStation station)
    {
        // All three text fields are trimmed before they are stored.
        station.StationName = txtName.Text.Trim();
        station.Location = txtLocation.Text.Trim();
        station.IPAddress = txtIPAddress.Text.Trim();
        station.IsActive = chkActive.Checked;
    }
}
