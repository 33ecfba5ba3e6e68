/*
 * A user control that looks up its default style by its own type and starts fully transparent
 * unless IsActive is already true when initialization finishes. Nothing here changes Opacity again
 * when IsActive changes later.
 */
namespace NORSAVAN.Presentation.Controls;

using System;
using System.Windows;
using System.Windows.Controls;

public class FadeControl : UserControl
{
    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(FadeControl), new PropertyMetadata(false));

    static FadeControl()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FadeControl), new FrameworkPropertyMetadata(typeof(FadeControl)));
    }

    public bool IsActive
    {
        get => (bool)this.GetValue(IsActiveProperty);
        set => this.SetValue(IsActiveProperty, value);
    }

    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);

        // IsActive is read once, after base.OnInitialized, so a later change to it does not touch
        // Opacity in this class.
        if (!this.IsActive)
        {
            this.Opacity = 0;
        }
    }
}
