/*
 * Avalonia user control whose constructor builds its visual tree from the paired markup.
 */
using Avalonia.Controls;

namespace ZalmeRa.App.Views;

public partial class SubscriptionView : UserControl
{
    public SubscriptionView()
    {
        InitializeComponent();
    }
}
