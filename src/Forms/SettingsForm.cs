namespace PackagingRecorderWin.Forms;

// TODO: filled by its own issue
public class SettingsForm : Form
{
    public SettingsForm(IServiceProvider services)
    {
        Text = "SettingsForm";
    }
}
