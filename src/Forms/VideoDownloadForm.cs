namespace PackagingRecorderWin.Forms;

// TODO: filled by its own issue
public class VideoDownloadForm : Form
{
    public VideoDownloadForm(IServiceProvider services)
    {
        Text = "VideoDownloadForm";
    }
}
