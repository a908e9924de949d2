namespace PackagingRecorderWin.Forms;

// TODO: filled by its own issue
public class SearchForm : Form
{
    public SearchForm(IServiceProvider services)
    {
        Text = "SearchForm";
    }
}
