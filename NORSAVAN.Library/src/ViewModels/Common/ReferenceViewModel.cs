using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using NORSAVAN.Presentation.Commands;
using NORSAVAN.Presentation.ViewModels;

namespace NORSAVAN.Library.ViewModels.Common;

public class ReferenceViewModel : ViewModelBase
{
    public ICommand ShowReferenceCommand { get; }
    
    /// <summary>
    /// The end year is read from the current date each time, so it always shows the current year.
    /// </summary>
    public string Copyright => $"© Иван Петров, 2013–{DateTime.Today.Year}";

    public ReferenceViewModel()
    {
        ShowReferenceCommand = new RelayCommand(_ => ShowReferenceCommandHandler());
    }

    private void ShowReferenceCommandHandler()
    {
        var url = "https://vendor.example/ru/comprehensive-solutions/bd-deviation.html";
        try
        {
            // UseShellExecute is needed to open a URL in the default browser; without it
            // Process.Start tries to run the URL as an executable. Any failure is shown to the
            // user instead of being thrown.
            var startInfo = new ProcessStartInfo(url)
                            {
                                UseShellExecute = true
                            };
            Process.Start(startInfo);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.ToString(), "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
        }
    }
}
