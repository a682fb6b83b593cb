/*
 * Avalonia settings user control whose constructor does nothing but load its markup-defined
 * layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalmeRa.App.ViewModels;

namespace ZalmeRa.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
