/*
 * Shows a borderless name-entry popup beside a screen point, with the given load as its data
 * context, and records in Result which button closed it.
 */
using System.Windows;
using System.Windows.Controls;


namespace WpfApplication1
{
    public partial class AddLoadBox : Window
    {

        public MessageBoxResult Result;

        public AddLoadBox(LoadViewModel load,Point location)
        {
            InitializeComponent();

            this.WindowStyle = System.Windows.WindowStyle.None;
            this.AllowsTransparency = true;

            // The markup sets Width to 300, so a point at X 500 gives Left 176, which places the
            // popup to the left of the point.
            this.Left = location.X - this.Width - 24;
            this.Top = location.Y;

            this.DataContext = load;
            NameTextBox.Focus();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.OK;
            Close();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Cancel;
            Close();
        }
    }
}
