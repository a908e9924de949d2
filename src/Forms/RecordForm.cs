namespace PackagingRecorderWin.Forms;

// TODO: filled by its own issue
public class RecordForm : Form
{
    public RecordForm(IServiceProvider services)
    {
        Text = "RecordForm";
    }
}
