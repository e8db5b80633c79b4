using System.Windows;

namespace mpa
{
    /// <summary>
    /// The calibration dialog (Ctrl+Alt+D).
    /// </summary>
    public partial class DlgDebug : Window
    {
        /// <summary>
        /// 0: closed without action, 1: write the entered values, 2: write the defaults.
        /// </summary>
        public int operation = 0;

        public DlgDebug()
        {
            InitializeComponent();
        }

        private void BtnWrite_Click(object sender, RoutedEventArgs e)
        {
            operation = 1;
            Close();
        }

        private void BtnDefault_Click(object sender, RoutedEventArgs e)
        {
            operation = 2;
            Close();
        }
    }
}
