#pragma warning disable 1591

namespace FT710Remote {
    
    
    /// <summary>
    /// AmplifierOutputWindow
    /// </summary>
    public class AmplifierOutputWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector {
        
        private readonly string _status;
        
        #pragma warning disable 1998 // async without await
        
        #line 24 "..\..\..\AmplifierOutputWindow.xaml"
        internal System.Windows.Controls.TextBlock HeadingText;
        
        #line default
        #line hidden
        
        #pragma warning restore 1998 // async without await
        
        
        #pragma warning disable 1998 // async without await
        
        #line 27 "..\..\..\AmplifierOutputWindow.xaml"
        internal System.Windows.Controls.CheckBox EnabledBox;
        
        #line default
        #line hidden
        
        #pragma warning restore 1998 // async without await
        
        
        #pragma warning disable 1998 // async without await
        
        #line 33 "..\..\..\AmplifierOutputWindow.xaml"
        internal System.Windows.Controls.ComboBox PortBox;
        
        #line default
        #line hidden
        
        #pragma warning restore 1998 // async without await
        
        
        #pragma warning disable 1998 // async without await
        
        #line 34 "..\..\..\AmplifierOutputWindow.xaml"
        internal System.Windows.Controls.ComboBox BaudBox;
        
        #line default
        #line hidden
        
        #pragma warning restore 1998 // async without await
        
        
        #pragma warning disable 1998 // async without await
        
        #line 38 "..\..\..\AmplifierOutputWindow.xaml"
        internal System.Windows.Controls.ComboBox ProtocolBox;
        
        #line default
        #line hidden
        
        #pragma warning restore 1998 // async without await
        
        
        #pragma warning disable 1998 // async without await
        
        #line 43 "..\..\..\AmplifierOutputWindow.xaml"
        internal System.Windows.Controls.TextBox AddressBox;
        
        #line default
        #line hidden
        
        #pragma warning restore 1998 // async without await
        
        
        #pragma warning disable 1998 // async without await
        
        #line 51 "..\..\..\AmplifierOutputWindow.xaml"
        internal System.Windows.Controls.CheckBox RepeatBox;
        
        #line default
        #line hidden
        
        #pragma warning restore 1998 // async without await
        
        
        #pragma warning disable 1998 // async without await
        
        #line 55 "..\..\..\AmplifierOutputWindow.xaml"
        internal System.Windows.Controls.TextBlock HintText;
        
        #line default
        #line hidden
        private bool _contentLoaded;

        /// <summary>The chosen settings, valid when the dialog closed with OK.</summary>
        public FT710Remote.Cat.AmplifierOutputSettings Result { get; private set; }

        public AmplifierOutputWindow(FT710Remote.Cat.AmplifierOutputSettings settings, string status, string device)
        {
            this.InitializeComponent();
            this.Title = device + " Frequency Output (beta)";
            this.HeadingText.Text = device + " frequency output";
            this.EnabledBox.Content = "Send frequency to the " + device.ToLowerInvariant();
            this.Result = settings;
            this._status = status;
            foreach (string port in System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Distinct(System.IO.Ports.SerialPort.GetPortNames()), p => p.Length), p => p))
            {
                this.PortBox.Items.Add(port);
            }
            string stored = settings.Port;
            if (stored is { Length: > 0 } && !this.PortBox.Items.Contains(stored))
            {
                // Keep the stored port selectable even when it is not in the current port list.
                this.PortBox.Items.Add(stored);
            }
            this.PortBox.SelectedItem = settings.Port;
            foreach (int baud in FT710Remote.Cat.AmplifierOutputSettings.BaudOptions)
            {
                this.BaudBox.Items.Add(baud);
            }
            this.BaudBox.SelectedItem = settings.Baud;
            this.ProtocolBox.SelectedIndex = (int)settings.Protocol;
            this.AddressBox.Text = settings.IcomAddress.ToString("X2");
            this.RepeatBox.IsChecked = settings.Repeat;
            this.EnabledBox.IsChecked = settings.Enabled;
            this.Changed(this, null);
        }

        private void Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            bool on = this.EnabledBox.IsChecked == true;
            FT710Remote.Cat.AmplifierProtocol protocol = (FT710Remote.Cat.AmplifierProtocol)System.Math.Max(0, this.ProtocolBox.SelectedIndex);
            this.PortBox.IsEnabled = this.BaudBox.IsEnabled = this.ProtocolBox.IsEnabled = this.RepeatBox.IsEnabled = on;
            this.AddressBox.IsEnabled = on && protocol == FT710Remote.Cat.AmplifierProtocol.Icom;
            this.HintText.Text = "Choose the COM port Windows gave the device (or its USB-serial adapter), not the FT-710's own Enhanced or Standard ports. Set the device to the same baud, 8 data bits, no parity, 1 stop bit, no flow control, and the same radio type (4O3A Genius: Kenwood).\nNow: " + this._status;
        }

        private void Save_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this.EnabledBox.IsChecked == true && this.PortBox.SelectedItem == null)
            {
                System.Windows.MessageBox.Show(this, "Choose the COM port the amplifier or tuner is connected to.", "Amplifier / Tuner Output", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            int address;
            if (!int.TryParse(this.AddressBox.Text.Trim(), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out address) || address < 1 || address > 223)
            {
                System.Windows.MessageBox.Show(this, "Enter the CI-V address in hex, for example 94.", "Amplifier / Tuner Output", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            this.Result = new FT710Remote.Cat.AmplifierOutputSettings(this.EnabledBox.IsChecked == true, this.PortBox.SelectedItem as string, this.BaudBox.SelectedItem as int? ?? 9600, (FT710Remote.Cat.AmplifierProtocol)System.Math.Max(0, this.ProtocolBox.SelectedIndex), address, this.RepeatBox.IsChecked == true);
            this.DialogResult = true;
        }

        private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "8.0.31.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/710Console-DEV;component/amplifieroutputwindow.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\AmplifierOutputWindow.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "8.0.31.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.HeadingText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 2:
            this.EnabledBox = ((System.Windows.Controls.CheckBox)(target));
            
            #line 27 "..\..\..\AmplifierOutputWindow.xaml"
            this.EnabledBox.Click += new System.Windows.RoutedEventHandler(this.Changed);
            
            #line default
            #line hidden
            return;
            case 3:
            this.PortBox = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 4:
            this.BaudBox = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 5:
            this.ProtocolBox = ((System.Windows.Controls.ComboBox)(target));
            
            #line 38 "..\..\..\AmplifierOutputWindow.xaml"
            this.ProtocolBox.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.Changed);
            
            #line default
            #line hidden
            return;
            case 6:
            this.AddressBox = ((System.Windows.Controls.TextBox)(target));
            return;
            case 7:
            this.RepeatBox = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 8:
            this.HintText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 9:
            
            #line 60 "..\..\..\AmplifierOutputWindow.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Cancel_Click);
            
            #line default
            #line hidden
            return;
            case 10:
            
            #line 61 "..\..\..\AmplifierOutputWindow.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Save_Click);
            
            #line default
            #line hidden
            return;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore 1591
