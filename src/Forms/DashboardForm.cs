namespace PackagingRecorderWin.Forms;

// TODO: filled by its own issue
public class DashboardForm : Form
{
    public DashboardForm(IServiceProvider services)
    {
        Text = "DashboardForm";
    }
}
