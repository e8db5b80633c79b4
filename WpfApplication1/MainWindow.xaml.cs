/*
 * Starts a background worker from the shared settings, brings its status updates and log messages
 * onto the UI thread, and switches a frame between three pages. The constructor saves the UI
 * thread in the shared resources so both handlers can tell whether to marshal through the
 * Dispatcher. After a committed settings save, the next button click rebuilds the calc and
 * settings pages before navigating. Closing disposes the calc page and stops the worker.
 */
using mshtml;
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace WpfApplication1
{ 
  public partial class MainWindow : Window
  {
    CalcPage calcPage;
    DevicePage devicePage;
    SettingsPage settingsPage;

    SharedResources res;

    public MainWindow()
    {
      InitializeComponent();

      Icon = BitmapFrame.Create(new Uri("256.ico", UriKind.RelativeOrAbsolute));

      if (SharedResources.IsDebugMode)
      {
        LogPanel.Visibility = Visibility.Visible;
        frame1.Margin = new Thickness(0, 0, 0, 20);
      }
      
      res = SharedResources.res;
      //subscribe for get result
      res.statusUpdate = new DataConnector.OnStatusUpdatedDelegate(OnStatusUpdate);

      Closing += OnClosing;
      // Set before the log callback and the worker are registered, because both handlers compare
      // the calling thread against it.
      res.UIthread = Thread.CurrentThread;

      //subscribe for log event
      Log.Logger.AddCallback(OnLogEvent);

      res.worker = new DataConnector.Worker(res.settings);
      res.worker.AddCallback(res.statusUpdate);

      if (SharedResources.UseFakeThread)
      {
        res.worker.StartFake();
      }
      else
      {
        res.worker.Start();
      }

      //create pages
      calcPage = new CalcPage();
      devicePage = new DevicePage();
      settingsPage = new SettingsPage(res);

      frame1.NavigationService.Navigate(settingsPage);                 
    }

    void OnClosing(object sender, CancelEventArgs args)
    {
      calcPage.Dispose();

      try
      {
          // If Stop throws, the process is killed instead of letting shutdown continue normally.
          if (res != null && res.worker != null)
          {
            res.worker.Stop();
          }
      }
      catch (Exception)
      {
        try { System.Diagnostics.Process.GetCurrentProcess().Kill(); }
        catch (Exception) { }
      }
    }

    void OnLogEvent(string message)
    {
      // Off the UI thread, the method re-invokes itself through the Dispatcher, which blocks the
      // caller until the call runs in the first branch.
      if(Thread.CurrentThread == res.UIthread)
      {
        // Each Trim removes only its own character from both ends, so "\r\nmsg\r\n" becomes
        // "\nmsg" before the line break is prepended.
        LogBox.Text += "\r\n" + message.Trim('\n').Trim('\r');
        LogBox.CaretIndex = LogBox.Text.Length;
        LogBox.ScrollToEnd();
      }
      else
      {
        try { this.Dispatcher.Invoke(new Log.OnNewLogRecordDelegate(OnLogEvent), new string[] { message }); }
        catch (Exception) { }
      }
    }
        

    void OnStatusUpdate(DataConnector.Status status)
    {
      if (Thread.CurrentThread == res.UIthread)
      {
        try { calcPage.SetStatus(status); }
        catch (Exception) { }
      }
      else
      {
        // The stored delegate points back to this method, so the call reruns here on the UI thread
        // and reaches the current calc page.
        try { this.Dispatcher.Invoke(res.statusUpdate, status); }
        catch (Exception) { }
      }
    }

    void SetBtn_Click(object sender, RoutedEventArgs e)
    {
      // UpdatePages clears saveCommited, so pages are rebuilt once per committed save.
      if (res.saveCommited)
      {
        UpdatePages();
      }
      frame1.NavigationService.Navigate(settingsPage);
      
      CalcBtn.Opacity = 0.6;
      CalcBtn.BorderThickness = new Thickness(0);
      DevBtn.Opacity = 0.6;
      DevBtn.BorderThickness = new Thickness(0);
      SetBtn.Opacity = 1.0;
      SetBtn.BorderThickness = new Thickness(1);
      // Re-run parameter validation logic
      settingsPage.Environment.UpdateValidation();
    }

    void CalcBtn_Click(object sender, RoutedEventArgs e)
    {
      if(res.saveCommited)
      {
        UpdatePages();
      }
      frame1.NavigationService.Navigate(calcPage);

      CalcBtn.Opacity = 1.0;
      CalcBtn.BorderThickness = new Thickness(1);
      DevBtn.Opacity = 0.6;
      DevBtn.BorderThickness = new Thickness(0);
      SetBtn.Opacity = 0.6;
      SetBtn.BorderThickness = new Thickness(0);
    }

    void DevBtn_Click(object sender, RoutedEventArgs e)
    {
      if (res.saveCommited)
      {
        UpdatePages();
      }
      frame1.NavigationService.Navigate(devicePage);

      CalcBtn.Opacity = 0.6;
      CalcBtn.BorderThickness = new Thickness(0);
      DevBtn.Opacity = 1.0;
      DevBtn.BorderThickness = new Thickness(1);
      SetBtn.Opacity = 0.6;
      SetBtn.BorderThickness = new Thickness(0);
    }

    /// <summary>
    /// The device page is kept. Status updates go to the new calc page because OnStatusUpdate reads
    /// the field on each call.
    /// </summary>
    private void UpdatePages()
    {
      calcPage.Dispose();
      calcPage = new CalcPage();
      settingsPage = new SettingsPage(res);
      res.saveCommited = false;
    }


    void LogBox_GotFocus(object sender, RoutedEventArgs e)
    {
      // Focus expands the log from 20 to 300 units, and losing focus shrinks it back. Both keep
      // the newest message in view.
      LogBox.MaxHeight = 300;
      LogBox.ScrollToEnd();
    }

    void LogBox_LostFocus(object sender, RoutedEventArgs e)
    {
      LogBox.MaxHeight = 20;
      LogBox.ScrollToEnd();
    }
    
    private void SaveClick(object sender, RoutedEventArgs e)
    {
    }
  }

}
