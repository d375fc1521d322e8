/*
 * Shows repair details for consent, optionally with English captions, and accepts only after the
 * consent box is ticked.
 */
using System.Windows;

namespace FenbeRix;

public partial class RepairConfirmation
{
    internal RepairConfirmation(string details, bool english = false)
    {
        InitializeComponent();
        Details.Text = details;
        if (english)
        {
            Title = "Confirm repair";
            Consent.Content = "Allow game files to be replaced";
            Decline.Content = "Cancel";
            Accept.Content = "Start repair";
        }
    }

    private void Confirm(object sender, RoutedEventArgs e)
    {
        // An unticked box leaves the dialog open; IsCancel on Decline still lets the user close it
        // without accepting.
        if (Consent.IsChecked == true)
            DialogResult = true;
    }
}
