namespace PackagingRecorderWin.Forms;

// TODO: filled by its own issue
public class RecordBatchForm : Form
{
    public RecordBatchForm(IServiceProvider services)
    {
        Text = "RecordBatchForm";
    }
}
