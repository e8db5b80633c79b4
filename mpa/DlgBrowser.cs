/*
 * A WPF window that shows the given title and points its embedded web view at the given address as
 * soon as it is constructed.
 */
using System;
using System.Windows;

namespace mpa
{
    /// <summary>
    /// DlgBrowser.xaml 的交互逻辑
    /// </summary>
    public partial class DlgBrowser : Window
    {

        private String m_strUrl = "http://portal.example:8086/";
        private String m_strTitle = "Title";

        public DlgBrowser(String title, String url)
        {
            InitializeComponent();
            
            m_strUrl = url;

            this.Title = title;

            // Navigation must come after InitializeComponent, because that call creates the
            // m_WebView control.
            m_WebView.Navigate(url);
        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        

    }
}
