/*
 * Edits one device configuration and saves it to the shared settings. The constructor wraps
 * `res.settings.GetDevice().Clone()` in a `DeviceViewModel`, and every list edit changes
 * `DevVM.Source` and then pushes the `ItemsSource` bindings. Nothing reaches the settings until a
 * save; the Save button and Ctrl+S take the same path. That path validates the form, runs
 * `UpdateCoeff`, then calls `SetDevice` with the password held by `Unlock_Click` and writes with
 * `Save`. Unlocking sets `res.IsPasswordEntered`, and the add-IPS button's enabled state is bound
 * to that flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

using DataConnector;
using Xceed.Wpf.Toolkit;

namespace WpfApplication1
{
    /// <summary>
    /// Логика взаимодействия для DevicePage.xaml
    /// </summary>
    public partial class DevicePage : Page
    {
        /// <summary>
        /// Static, so every page shares it; the constructor binds it to the save handler and to
        /// Ctrl+S.
        /// </summary>
        public static RoutedCommand SaveDeviceCommand = new RoutedCommand();


        public DeviceViewModel DevVM { get; set; }

        /// <summary>
        /// Holds the password accepted in `Unlock_Click`, or null while locked, and is handed to
        /// `SetDevice` on each save.
        /// </summary>
        private string passwordString;

        public SharedResources res { get; private set; } = SharedResources.res;

        public DevicePage()
        {
            // `DataContext` and `DevVM` are set before `InitializeComponent`, so the XAML bindings
            // find both already set on their first evaluation.
            DataContext = this;
            DevVM = new DeviceViewModel(res.settings.GetDevice().Clone());

            InitializeComponent();

            // With more than five IPS entries the add button starts disabled, the same rule the
            // add and delete handlers apply after each change.
            if (DevVM.Source.ips.Count > 5)
            {

                AddIPSBtn.IsEnabled = false;
            }

            // `Tag` keeps the raw value, which `PreciseComboItemButton_Click` unboxes as `double`,
            // so the list's items must be boxed doubles.
            foreach (var preciseClass in DevVM.PreciseClassList)
            {
                var Child = new Button()
                {
                    Style = (Style)FindResource("ComboboxItemStyle"),
                    Content = preciseClass,
                    Tag = preciseClass
                };
                Child.Click += PreciseComboItemButton_Click;
                ((StackPanel)GasComboBox.DropDownContent).Children.Add(Child);
            }

            GasComboBox.Content = DevVM.Precise_class;
            GasComboBox.Tag = DevVM.Precise_class;

            CommandBinding save_binding = new CommandBinding(SaveDeviceCommand, SaveDeviceCommandExecute);
            this.CommandBindings.Add(save_binding);

            KeyGesture SaveKey = new KeyGesture(Key.S, ModifierKeys.Control);
            InputBinding saveinput = new InputBinding(SaveDeviceCommand, SaveKey);
            this.InputBindings.Add(saveinput);
        }

        private void PreciseComboItemButton_Click(object sender, RoutedEventArgs e)
        {
            // Both `Content` and `Tag` are refreshed so the closed drop-down shows the chosen
            // value.
            DevVM.Precise_class = (double)((Button)sender).Tag;
            GasComboBox.Content = DevVM.Precise_class;
            GasComboBox.Tag = DevVM.Precise_class;
            GasComboBox.IsOpen = false;
        }

        private void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            // The Ctrl+S path calls this method directly, so this check keeps a disabled button
            // from being bypassed.
            if (!SaveBtn.IsEnabled)
                return;

            SaveSuccessLabel.IsEnabled = false;
            SaveSuccessLabel.Visibility = Visibility.Hidden;

            // A TextBox whose binding updates on lost focus has not yet written its text when
            // Ctrl+S is pressed, so its source is updated here. The check matches the exact type
            // name only, and a missing binding throws, which is caught and logged.
            IInputElement FocusedControl = Keyboard.FocusedElement;
            if (FocusedControl.GetType().Name == "TextBox")
            {
                try { ((TextBox)FocusedControl).GetBindingExpression(TextBox.TextProperty).UpdateSource(); }
                catch (Exception ex) { Log.Logger.Log(ex.Message); }
            }

            var isValid = IsValid(this);

            //проверка валидности возводимых в степень коэффициентов P и T
            foreach (var child in FindLogicalChildren<ListView>(this))
            {
                // Rows of a `ListView` come from item templates, which the logical walk in
                // `IsValid` does not enter, so each `ListView`'s visual tree is searched for
                // TextBoxes as well.
                if (!FindVisualChildren<TextBox>(child).All(IsValid))
                {
                    isValid = false;
                    break;
                }
            }

            if (!isValid)
            {
                SaveSuccessLabel.Content = "На форме имеются некорректно заполненные поля. Сохранение не возможно.";
                SaveSuccessLabel.Foreground = new SolidColorBrush(Color.FromRgb(208, 2, 27));
                SaveSuccessLabel.IsEnabled = true;
                SaveSuccessLabel.Visibility = Visibility.Visible;
                return;
            }

            // If the coefficient calculation throws, the method returns before `SetDevice`, so the
            // settings keep their previous state.
            try
            {
                DevVM.UpdateCoeff();
            }
            catch(Exception ex)
            {
                SaveSuccessLabel.Content = "Ошибка при расчете коэффициентов. Настройки не сохранены.";
                SaveSuccessLabel.Foreground = new SolidColorBrush(Color.FromRgb(208, 2, 27));
                SaveSuccessLabel.IsEnabled = true;
                SaveSuccessLabel.Visibility = Visibility.Visible;
                Log.Logger.Log("Ошибка при расчете коэффициентов: " + ex.Message + "\r\nStack trace: " + ex.StackTrace);
                return;
            }

            res.settings.SetDevice(DevVM.Source, passwordString);

            // `UpdateTarget` re-reads each list's `ItemsSource` from the saved data only after a
            // successful write.
            if (res.settings.Save())
            {
                CargoList.GetBindingExpression(ItemsControl.ItemsSourceProperty).UpdateTarget();
                Coeff_list.GetBindingExpression(ItemsControl.ItemsSourceProperty).UpdateTarget();
                IPSList.GetBindingExpression(ItemsControl.ItemsSourceProperty).UpdateTarget();
                Log.Logger.Log("Конфигурация прибора сохранена.");
                res.saveCommited = true;
                SaveSuccessLabel.Content = "Данные сохранены";
                SaveSuccessLabel.Foreground = new SolidColorBrush(Color.FromRgb(39, 174, 96));

            }
            else
            {
                SaveSuccessLabel.Content = "Ошибка сохранения";
                SaveSuccessLabel.Foreground = new SolidColorBrush(Color.FromRgb(208, 2, 27));
            }

            SaveSuccessLabel.IsEnabled = true;
            SaveSuccessLabel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Recursive: true only if this element and every logical descendant has no validation
        /// error. `All` stops at the first child that fails.
        /// </summary>
        private bool IsValid(DependencyObject obj)
        {
            return !Validation.GetHasError(obj) &&
            LogicalTreeHelper.GetChildren(obj).OfType<DependencyObject>().All(IsValid);
        }

        /// <summary>
        /// Depth-first and pre-order: it yields `obj` itself if it is a `T`, then the matches in
        /// each child's subtree. Only children that are `FrameworkElement`s are followed, so
        /// content such as plain strings is skipped. The sequence is lazy and walks the tree as it
        /// is enumerated.
        /// </summary>
        public static IEnumerable<T> FindLogicalChildren<T>(FrameworkElement obj) where T : FrameworkElement
        {
            if (obj != null)
            {
                if (obj is T tChild)
                {
                    yield return (T)obj;
                }

                foreach (FrameworkElement child in LogicalTreeHelper.GetChildren(obj).OfType<FrameworkElement>())
                {
                    foreach (T childOfChild in FindLogicalChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }

        /// <summary>
        /// Same order as `FindLogicalChildren`, but over the visual tree. A visual child that is
        /// not a `FrameworkElement` becomes null, so its subtree is skipped, and rows whose visuals
        /// do not exist yet are not reached.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(FrameworkElement obj) where T : FrameworkElement
        {
            if (obj != null)
            {
                if (obj is T tChild)
                {
                    yield return (T)obj;
                }

                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
                {
                    var child = VisualTreeHelper.GetChild(obj, i) as FrameworkElement;

                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }

        private void AddIPSBtn_Click(object sender, RoutedEventArgs e)
        {
            // A new entry starts with `IPS_Mod.MPA0205`, an empty string and zeros, and is then
            // edited in its row.
            DevVM.Source.AddIPS(IPS_Mod.MPA0205, "", 0, 0, 0, 0, 0, 0);

            IPSList.GetBindingExpression(ItemsControl.ItemsSourceProperty).UpdateSource();
            CargoList.GetBindingExpression(ItemsControl.ItemsSourceProperty).UpdateSource();
            DevVM.IpsVisible = null;
            // Scrolls to the new last row; the add has just made the list non-empty.
            IPSList.ScrollIntoView(IPSList.Items[IPSList.Items.Count - 1]);

            // Setting `IsEnabled` directly replaces the XAML binding, so below the limit the
            // binding to `res.IsPasswordEntered` is restored. For example, adding a sixth entry
            // gives a count of 6, which is over 5, so the button is disabled.
            if (DevVM.Source.ips.Count > 5)
            {

                AddIPSBtn.IsEnabled = false;
            }
            else
            {
                AddIPSBtn.SetBinding(IsEnabledProperty, "res.IsPasswordEntered");
            }
        }

        private void AddLoadBtn_Click(object sender, RoutedEventArgs e)
        {
            // The new load starts with an empty string, zeros and the default (zero) `LoadType`
            // value.
            DevVM.Source.AddLoad("", 0, 0, default(LoadType));
            CargoList.GetBindingExpression(ItemsControl.ItemsSourceProperty).UpdateSource();
        }

        private void DelLoadButton_Click(object sender, RoutedEventArgs e)
        {
            // The row's view model comes from the clicked button's `DataContext`. Loads marked
            // `IsRequired` are never removed; the click is ignored.
            LoadViewModel load = (e.OriginalSource as Button).DataContext as LoadViewModel;
            if (load != null)
            {
                if (!load.IsRequired)
                {
                    DevVM.Source.loads.Remove(load.Source);
                    CargoList.GetBindingExpression(ItemsControl.ItemsSourceProperty).UpdateSource();
                }
            }
        }

        private void Unlock_Click(object sender, RoutedEventArgs e)
        {
            // Acts as a toggle: when already unlocked, one click locks again and forgets the
            // password.
            if (res.IsPasswordEntered)
            {
                passwordString = null;
                key_no.Visibility = Visibility.Visible;
                key_yes.Visibility = Visibility.Collapsed;
                res.IsPasswordEntered = false;
                Unlock_text.Text = "Разблокировать";
                return;
            }

            var newAuthorize = new Authorize();
            var dialogResult = newAuthorize.ShowDialog();
            // A cancelled or closed dialog changes nothing.
            if (dialogResult != true)
                return;

            var newpwd = newAuthorize.pwd;

            var access = res.settings.CheckPwd(newpwd);

            // Only a password accepted by `CheckPwd` is kept. A wrong one is only logged, and the
            // page stays locked.
            if (access)
            {
                passwordString = newpwd;
                key_no.Visibility = Visibility.Collapsed;
                key_yes.Visibility = Visibility.Visible;
                res.IsPasswordEntered = true;
                Unlock_text.Text = "Заблокировать";
                return;
            }

            Log.Logger.Log("Пароль введён неверно.");
        }

        private void IPSList_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Both lists share a fixed 390-unit budget. For example, an IPS list 150 high leaves
            // the load list a maximum height of 240.
            CargoList.MaxHeight = 390 - IPSList.ActualHeight;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The IPS entry comes from the row's `DataContext`, like the load delete. After a
            // removal the limit check runs again, so going from 6 entries to 5 restores the
            // binding.
            IPSViewModel ips = (e.OriginalSource as Button).DataContext as IPSViewModel;
            if (ips != null)
            {
                DevVM.Source.RemoveIPS(ips.Source);
                IPSList.GetBindingExpression(ItemsControl.ItemsSourceProperty).UpdateSource();
                CargoList.GetBindingExpression(ItemsControl.ItemsSourceProperty).UpdateSource();
                DevVM.IpsVisible = null;
                DevVM.IpsHeader = null;
            }

            if (DevVM.Source.ips.Count > 5)
            {
                AddIPSBtn.IsEnabled = false;
            }
            else
            {
                AddIPSBtn.SetBinding(IsEnabledProperty, "res.IsPasswordEntered");
            }
        }

        private void DeleteTrowclick(object sender, RoutedEventArgs e)
        {
            // The pair is removed from both `DevVM.Source.T` and `DevVM.T`, which must stay in
            // step, and then the delete button is hidden.
            var pair = (e.OriginalSource as Button).DataContext as Pair;
            if (pair != null)
            {
                DevVM.Source.T.Remove(pair);
                DevVM.T.Remove(pair);
                T_List.GetBindingExpression(ItemsControl.ItemsSourceProperty).UpdateSource();
                DevVM.IsDeleteTRowButtonVisibility = Visibility.Collapsed;
            }
        }

        private void DeleteProwclick(object sender, RoutedEventArgs e)
        {
            var pair = (e.OriginalSource as Button).DataContext as Pair;
            if (pair != null)
            {
                DevVM.Source.P.Remove(pair);
                DevVM.P.Remove(pair);
                P_List.GetBindingExpression(ItemsControl.ItemsSourceProperty).UpdateSource();
                DevVM.IsDeletePRowButtonVisibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// A new T row starts at A = 0 and B = 0 and is added to both the source list and the
        /// view-model list.
        /// </summary>
        private void AddTrow_Click(object sender, RoutedEventArgs e)
        {
            Pair pair = new Pair()
            {
                A = 0,
                B = 0
            };

            DevVM.Source.T.Add(pair);
            DevVM.T.Add(pair);
            T_List.GetBindingExpression(ItemsControl.ItemsSourceProperty).UpdateSource();
            DevVM.IsDeleteTRowButtonVisibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Appends five zero rows, each added to both T lists in the same way as `AddTrow_Click`.
        /// </summary>
        private void AddT5row_Click(object sender, RoutedEventArgs e)
        {
            Pair pair = new Pair()
            {
                A = 0,
                B = 0
            };
            DevVM.Source.T.Add(pair);
            DevVM.T.Add(pair);

            pair = new Pair()
            {
                A = 0,
                B = 0
            };
            DevVM.Source.T.Add(pair);
            DevVM.T.Add(pair);

            pair = new Pair()
            {
                A = 0,
                B = 0
            };
            DevVM.Source.T.Add(pair);
            DevVM.T.Add(pair);

            pair = new Pair()
            {
                A = 0,
                B = 0
            };
            DevVM.Source.T.Add(pair);
            DevVM.T.Add(pair);

            pair = new Pair()
            {
                A = 0,
                B = 0
            };
            DevVM.Source.T.Add(pair);
            DevVM.T.Add(pair);

            T_List.GetBindingExpression(ItemsControl.ItemsSourceProperty).UpdateSource();
            DevVM.IsDeleteTRowButtonVisibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Same as `AddTrow_Click`, but for the P coefficients.
        /// </summary>
        private void AddProw_Click(object sender, RoutedEventArgs e)
        {
            Pair pair = new Pair()
            {
                A = 0,
                B = 0
            };

            DevVM.Source.P.Add(pair);
            DevVM.P.Add(pair);
            P_List.GetBindingExpression(ItemsControl.ItemsSourceProperty).UpdateSource();
            DevVM.IsDeletePRowButtonVisibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Appends five zero P rows to both P lists.
        /// </summary>
        private void AddP5row_Click(object sender, RoutedEventArgs e)
        {
            Pair pair = new Pair()
            {
                A = 0,
                B = 0
            };
            DevVM.Source.P.Add(pair);
            DevVM.P.Add(pair);

            pair = new Pair()
            {
                A = 0,
                B = 0
            };
            DevVM.Source.P.Add(pair);
            DevVM.P.Add(pair);

            pair = new Pair()
            {
                A = 0,
                B = 0
            };
            DevVM.Source.P.Add(pair);
            DevVM.P.Add(pair);

            pair = new Pair()
            {
                A = 0,
                B = 0
            };
            DevVM.Source.P.Add(pair);
            DevVM.P.Add(pair);

            pair = new Pair()
            {
                A = 0,
                B = 0
            };
            DevVM.Source.P.Add(pair);
            DevVM.P.Add(pair);

            P_List.GetBindingExpression(ItemsControl.ItemsSourceProperty).UpdateSource();
            DevVM.IsDeletePRowButtonVisibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Fills each IPS row's drop-down, one button per `IPSViewModel.Name` entry. The key goes
        /// in `Tag` for `IPSRowComboItemButton_Click`, and the value is shown as text.
        /// </summary>
        private void SplitButton_Initialized(object sender, EventArgs e) 
        {
            var panel = (StackPanel)(sender as SplitButton).DropDownContent;
            var buttonItemStyle = (Style)FindResource("ComboboxItemStyle");
            foreach (var name in IPSViewModel.Name)
            {
                var Child = new Button() { Style = buttonItemStyle, Content = name.Value, Tag = name.Key };
                Child.Click += IPSRowComboItemButton_Click;
                panel.Children.Add(Child);
            }
        }

        /// <summary>
        /// Fills each load row's drop-down from `LoadViewModel.LoadTypeName`, keeping the key in
        /// `Tag`.
        /// </summary>
        private void Loads_SplitButton_Initialized(object sender, EventArgs e)
        {
            var panel = (StackPanel)(sender as SplitButton).DropDownContent;
            var buttonItemStyle = (Style)FindResource("ComboboxItemStyle");
            foreach (var load in LoadViewModel.LoadTypeName)
            {
                var Child = new Button() { Style = buttonItemStyle, Content = load.Value, Tag = load.Key };
                Child.Click += LoadRowComboItemButton_Click;
                panel.Children.Add(Child);
            }
        }

        /// <summary>
        /// Expects the drop-down panel's `Tag` to hold that row's `IPSViewModel`, whose `Mod` is
        /// set to the `IPS_Mod` key stored on the clicked button.
        /// </summary>
        private void IPSRowComboItemButton_Click(object sender, RoutedEventArgs e)
        {
            var senderButton = (Button)sender;
            var stackPanel = (StackPanel)senderButton.Parent;
            var ips = (IPSViewModel)stackPanel.Tag;
            var mod = (IPS_Mod)senderButton.Tag;
            ips.Mod = mod;
            IPSList.GetBindingExpression(ItemsControl.ItemsSourceProperty).UpdateSource();
        }

        /// <summary>
        /// Same pattern as the IPS drop-down: the panel's `Tag` holds the `LoadViewModel`, and the
        /// button's `Tag` holds the `LoadType`.
        /// </summary>
        private void LoadRowComboItemButton_Click(object sender, RoutedEventArgs e)
        {
            var senderButton = (Button)sender;
            var stackPanel = (StackPanel)senderButton.Parent;
            var loadType = (LoadViewModel)stackPanel.Tag;
            var type = (LoadType)senderButton.Tag;
            loadType.Type = type;
            CargoList.GetBindingExpression(ItemsControl.ItemsSourceProperty).UpdateSource();
        }

        private void SaveDeviceCommandExecute(object sender, ExecutedRoutedEventArgs e)
        {
            // Null arguments are fine because `SaveBtn_Click` never reads them.
            SaveBtn_Click(null, null);
        }

        private void TextBox_CheckUnsignedDecimal(object sender, TextCompositionEventArgs e)
        {
            // Text input check; the final argument chooses unsigned (false) or signed (true)
            // decimals.
            res.TextBox_CheckDecimal(sender, e, false);
        }

        private void TextBox_CheckSignedDecimal(object sender, TextCompositionEventArgs e)
        {
            res.TextBox_CheckDecimal(sender, e, true);
        }
    }
}
