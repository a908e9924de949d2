namespace PackagingRecorderWin.Forms;

// TODO: filled by its own issue
public class RecordIPForm : Form
{
    public RecordIPForm(IServiceProvider services)
    {
        Text = "RecordIPForm";
    }
}
