/*
 * Dialog window that shows an optional message and a row of caller-defined buttons, and reports
 * which one was pressed. Assigning Buttons builds one equally wide grid column per button.
 * Clicking one stores its ButtonID in ClickedButtonID and sets DialogResult to true. The close
 * button closes without setting either, and the anchor button toggles always-on-top mode.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BELBELIO.Core.Resources.Common;

namespace BELBELIO.Core.Resources.Views
{
    /// <summary>
    /// Interaction logic for MessageWindow.xaml
    /// </summary>
    public partial class MessageWindow : Window
    {
        /// <summary>
        /// Null until a generated button is clicked; closing through the close button leaves it
        /// null.
        /// </summary>
        public string? ClickedButtonID { get; set; }

        private List<MessageWindowButton>? _buttons;

        public List<MessageWindowButton>? Buttons 
        { 
            get => _buttons; 
            // Setting a list rebuilds the button row, while null only clears the stored list and
            // leaves existing buttons on screen.
            set
            {
                _buttons = value;
                if (value != null)
                    AddButtons(value);
            }
        }

        public MessageWindow()
        {
            InitializeComponent();
            // The message area starts collapsed, and the TextChanged handler shows it only while
            // it holds text.
            Message_Text.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Action to toggle windows "Lock" mode
        /// </summary>
        private void Anchor_Button_Click(object sender, RoutedEventArgs e)
        {
            Topmost = !Topmost;
            // A lock image is shown while the window stays on top, and an unlock image otherwise.
            Anchor_Image.Source = Topmost ? Utilities.getResourceImage(@"Resources/Assets/Images/lock.png") : Utilities.getResourceImage(@"Resources/Assets/Images/unlock.png");
        }

        /// <summary>
        /// Action to close the window
        /// </summary>
        private void Close_Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Message_Text_TextChanged(object sender, TextChangedEventArgs e)
        {
            Message_Text.Visibility = Message_Text.Text == "" ? Visibility.Collapsed : Visibility.Visible;
        }

        public void AddButtons(List<MessageWindowButton> buttons)
        {
            // An empty list returns before clearing, so buttons from an earlier call stay.
            if (buttons == null || buttons.Count == 0)
                return;

            Button_Panel.ColumnDefinitions.Clear();
            Button_Panel.Children.Clear();

            for (int i = 0; i < buttons.Count; i++)
            {
                // Each button gets a star column of weight 1, so with three buttons each takes a
                // third of the width.
                var col = new ColumnDefinition
                {
                    Width = new GridLength(1, GridUnitType.Star)
                };
                Button_Panel.ColumnDefinitions.Add(col);

                // ButtonID becomes the element Name, which Button_Click reads back, so it has to
                // be a value WPF accepts as an element name.
                var btn = new Button
                {
                    Name = buttons[i].ButtonID,
                    Content = buttons[i].ButtonText,
                    Padding = new Thickness(10, 5, 10, 5),
                    FontSize = 12,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Margin = new Thickness(0)
                };
                btn.Click += Button_Click;

                var border = new Border
                {
                    Child = btn,
                    BorderBrush = new SolidColorBrush(Colors.Gray),
                    BorderThickness = new Thickness(1),
                    Margin = new Thickness(4)
                };

                Grid.SetColumn(border, i);
                Button_Panel.Children.Add(border);
            }
            
            Button_Panel.Visibility = Visibility.Visible;
            Button_Splitter.Visibility = Visibility.Visible;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                ClickedButtonID = btn.Name;
                // Setting DialogResult closes a window opened with ShowDialog and makes ShowDialog
                // return true.
                DialogResult = true;
            }
        }
    }
}
