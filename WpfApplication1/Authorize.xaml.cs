/*
 * Modal password prompt. OK or Enter stores the entered password in pwd and sets DialogResult to
 * true. Cancel or Escape sets it to false and leaves pwd null.
 */
using System.Windows;
using System.Windows.Controls;

namespace WpfApplication1
{
    /// <summary>
    /// Логика взаимодействия для Authorize.xaml
    /// </summary>
    public partial class Authorize : Window
    {
        public string pwd;
        public Authorize()
        {
            InitializeComponent();
            passwordBox.Focus();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            pwd = passwordBox.Password;
            // Setting DialogResult is valid only when the window was opened with ShowDialog.
            DialogResult = true;
            Close();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
