/*
 * Code-behind for the subscription page, which only loads its XAML.
 */
using System.Windows.Controls;

namespace ZalmeRa.App.Views;

public partial class SubscriptionView : UserControl
{
    public SubscriptionView()
    {
        InitializeComponent();
    }
}
