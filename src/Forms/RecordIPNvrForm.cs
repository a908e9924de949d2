namespace PackagingRecorderWin.Forms;

// TODO: filled by its own issue
public class RecordIPNvrForm : Form
{
    public RecordIPNvrForm(IServiceProvider services)
    {
        Text = "RecordIPNvrForm";
    }
}
