using System.Windows;

namespace DaldeTia;

/// <summary>The disclaimer; its button closes the dialog.</summary>
public partial class TermsWindow : Window
{
    public TermsWindow()
    {
        InitializeComponent();
        // The caption attribute needs the window handle from SourceInitialized.
        SourceInitialized += (_, _) => ShellHelper.UseLightCaption(this);
    }
}
