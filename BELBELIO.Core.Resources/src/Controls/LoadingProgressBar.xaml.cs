/*
 * A loading indicator control that exposes its note text and visibility as properties; showing it
 * also starts the progress bar's indeterminate animation, and hiding it stops that animation.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using BELBELIO.Core.Resources;
using BELBELIO.Core.Resources.Controls;
using System.Reflection.Metadata;

namespace BELBELIO.Core.Resources.Controls
{
    public partial class LoadingProgressBar : UserControl
    {

        public LoadingProgressBar()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Reads and writes the note text block directly, so the getter returns whatever that
        /// element currently shows.
        /// </summary>
        public string SetDisplayText 
        { 
            get
            {
                    return Loading_Progressbar_Note.Text;
            }
            set
            {
                   Loading_Progressbar_Note.Text = value;
            }
        }

        public Visibility SetVisibility
        {
            get { return LoadingGrid.Visibility; }
            set { ApplyVisibility(value); } 
        }

        private void ApplyVisibility(Visibility value)
        {
            this.LoadingGrid.Visibility = value;
            // Only Visible turns indeterminate mode on, so both Hidden and Collapsed stop the
            // animation.
            if (value == Visibility.Visible)
                LoadingBar.IsIndeterminate = true;
            else
                LoadingBar.IsIndeterminate = false;
        }

        private void Loading_Progressbar_Note_MouseUp(object sender, MouseButtonEventArgs e)
        {
        }
    }
}
