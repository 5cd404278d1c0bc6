/*
 * Progress dialog shown modally while an update downloads; its constructor replaces the designer's
 * title and label text with strings from the start.Lang resources.
 */
using System.Windows.Forms;
using uclbrt;

namespace start
{
    public partial class UpdateForm : Form
    {
        public string Token;

        public string DownloadUrl;
                
        public UpdateForm()
        {
            InitializeComponent();
            System.Resources.ResourceManager res = new System.Resources.ResourceManager("start.Lang", System.Reflection.Assembly.GetExecutingAssembly());
            this.Text = res.GetString("form_text");
            label1.Text = res.GetString("label1_text");
        }         
    }
}
