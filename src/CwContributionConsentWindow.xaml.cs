using System.Windows;

namespace FT710Remote;

/// <summary>Asks once before the first CW contribution recording; I agree is the consent.</summary>
public partial class CwContributionConsentWindow : Window
{
    public CwContributionConsentWindow() => InitializeComponent();

    private void Agree_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
