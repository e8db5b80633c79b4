using System.Reflection;
using System.Windows;

namespace mpa
{
    /// <summary>
    /// The about box: the main window's title and the program's version.
    /// </summary>
    public partial class DlgAbout : Window
    {
        public DlgAbout()
        {
            InitializeComponent();

            Window main = Application.Current.MainWindow;
            if (main != null && main != this)
            {
                Owner = main;
                txtTitle.Text = main.Title;
            }
            txtVersion.Text = "版本 " + Assembly.GetExecutingAssembly().GetName().Version;
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
