/*
 * Stand-in for MahApps.Metro's controls, which no registry serves here: MetroWindow (a plain
 * Window), ToggleSwitch (a toggle button with IsOn) and the BeginInvoke extension on dispatcher
 * objects. Only the members the mpa program calls.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Threading;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }

    public class ToggleSwitch : ToggleButton
    {
        public bool IsOn => IsChecked == true;
    }

    public static class DispatcherObjectExtensions
    {
        /// <summary>Runs the action on the object's dispatcher thread, from any thread.</summary>
        public static void BeginInvoke(this DispatcherObject dispatcherObject, Action action, DispatcherPriority priority)
        {
            dispatcherObject.Dispatcher.BeginInvoke(action, priority);
        }
    }
}
