/*
 * A user control that holds a caption, a URL and a command that opens the URL. The constructor
 * loads the markup and then creates the command once per instance. Running the command hands Url
 * to the operating system shell, and any exception that raises is shown in an error dialog instead
 * of being thrown on.
 */
namespace NORSAVAN.Presentation.Controls;

using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NORSAVAN.Presentation.Commands;

public partial class HyperlinkControl : UserControl
{
    public static readonly DependencyProperty CaptionProperty = DependencyProperty.Register(
        nameof(Caption),
        typeof(string),
        typeof(HyperlinkControl),
        new PropertyMetadata(default(string))
    );

    public static readonly DependencyProperty UrlProperty = DependencyProperty.Register(
        nameof(Url),
        typeof(string),
        typeof(HyperlinkControl),
        new PropertyMetadata(default(string))
    );

    public static readonly DependencyProperty GoToUrlCommandProperty = DependencyProperty.Register(
        nameof(GoToUrlCommand),
        typeof(ICommand),
        typeof(HyperlinkControl),
        new PropertyMetadata(default(ICommand))
    );

    public string Caption
    {
        get => (string)this.GetValue(CaptionProperty);

        set => this.SetValue(CaptionProperty, value);
    }

    public string Url
    {
        get => (string)this.GetValue(UrlProperty);

        set => this.SetValue(UrlProperty, value);
    }

    public ICommand GoToUrlCommand
    {
        get => (ICommand)this.GetValue(GoToUrlCommandProperty);

        set => this.SetValue(GoToUrlCommandProperty, value);
    }

    public HyperlinkControl()
    {
        this.InitializeComponent();

        this.GoToUrlCommand = new RelayCommand(
            _ =>
                {
                    try
                    {
                        // UseShellExecute lets the shell open a URL rather than only an executable
                        // path. Url is read when the command runs, so the latest value is used. A
                        // null or empty Url fails here and is caught below.
                        Process.Start(new ProcessStartInfo(this.Url) { UseShellExecute = true });
                    }
                    catch (Exception ex)
                    {
                        // The dialog shows the full exception text, stack trace included, with a
                        // fixed caption.
                        MessageBox.Show(ex.ToString(), "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                },
            null
        );
    }
}
