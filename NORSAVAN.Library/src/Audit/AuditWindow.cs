/*
 * Collects groups of picked drawing objects, shows each group's value series by kind and unit, and
 * rebuilds a report preview whenever a group or an option changes. It then inserts the report as a
 * table at a picked point and stores the text-height choice. The groups list is the model.
 * UpdateGroups rebuilds the list rows from it, and UpdatePreview rebuilds the report. The updating
 * and updatingHeight flags stop event handlers from reacting while code sets controls itself.
 * Validation errors travel as ArgumentException message codes, which Message turns into text.
 * AuditHeightSettings keeps the height mode and manual height in a JSON file.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using HostMgd.ApplicationServices;
using NORSAVAN.Library.Nano25.Adapters;

namespace NORSAVAN.Library.Audit;

/// <summary>
/// Audit insertion window. It supports several groups of picked objects
/// and keeps the preview synchronized with the selected bounds.
/// </summary>
public partial class AuditWindow : Window
{
  private readonly Document document;
  private readonly List<AuditGroup> groups = new();
  private readonly string settingsPath;
  private readonly AuditHeightSettings savedHeight;
  private AuditReport? report;
  /// <summary>
  /// updatingHeight starts true, so height events raised by InitializeComponent and by setting the
  /// mode in the constructor are ignored until the constructor clears it.
  /// </summary>
  private bool updating, updatingHeight = true;
  /// <summary>
  /// Remembers the manually typed height, so switching to sample mode and back restores it.
  /// </summary>
  private string manualHeightText;

  internal AuditWindow(Document document) : this(document, AuditHeightSettings.DefaultPath) { }

  internal AuditWindow(Document document, string settingsPath)
  {
    this.document = document;
    this.settingsPath = settingsPath;
    savedHeight = AuditHeightSettings.Load(settingsPath);
    manualHeightText = savedHeight.ManualHeight is { } height ? AuditReport.Format(height) : "";
    InitializeComponent();
    TextHeightMode.SelectedIndex = savedHeight.UseSample ? 0 : 1;
    // Manual mode with no stored height falls back to the drawing's Textsize, so the field is
    // never blank.
    if (!savedHeight.UseSample && manualHeightText.Length == 0) manualHeightText = AuditReport.Format(document.Database.Textsize);
    updatingHeight = false;
    // With no groups yet, this selects nothing, fills the height field and shows the prompt to add
    // a group.
    UpdateGroups(-1);
  }

  private bool UseSampleHeight => TextHeightMode.SelectedIndex == 0;

  private void UpdateHeightField()
  {
    updatingHeight = true;
    // Sample mode shows the first group's SampleHeight, or Textsize when there is no group or no
    // sample height. Setting the text under updatingHeight keeps HeightTextChanged from taking it
    // as manual input.
    TableTextHeight.Text = UseSampleHeight
      ? AuditReport.Format(groups.FirstOrDefault()?.SampleHeight ?? document.Database.Textsize)
      : manualHeightText;
    updatingHeight = false;
  }

  private void HeightModeChanged(object sender, SelectionChangedEventArgs args)
  {
    if (updatingHeight || !IsInitialized) return;
    // When switching to manual with nothing remembered, the displayed value is kept; a shown
    // sample height of 2.5 becomes the manual 2.5.
    if (!UseSampleHeight && manualHeightText.Length == 0) manualHeightText = TableTextHeight.Text;
    UpdateHeightField();
    UpdatePreview();
  }

  private void HeightTextChanged(object sender, TextChangedEventArgs args)
  {
    if (updatingHeight || !IsInitialized) return;
    manualHeightText = TableTextHeight.Text;
    updatingHeight = true;
    // Typing forces manual mode, and the flag keeps HeightModeChanged from running again.
    TextHeightMode.SelectedIndex = 1;
    updatingHeight = false;
    UpdatePreview();
  }

  private double TextHeightForInsert()
  {
    // Text that is not a number gets the same code as zero or negative heights.
    double value = Parse(TableTextHeight.Text, "InvalidTextHeight");
    if (!AuditHeightSettings.IsValid(value)) throw new ArgumentException("InvalidTextHeight");
    return value;
  }

  private void SaveTextHeight(double height)
  {
    try
    {
      // In sample mode the earlier manual height is kept rather than overwritten.
      new AuditHeightSettings(UseSampleHeight,
        UseSampleHeight ? savedHeight.ManualHeight : height).Save(settingsPath);
    }
    catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
    {
      // The table is already in the drawing, so a failed save only prints a warning.
      document.Editor.WriteMessage(
        "\nТаблица вставлена. Не удалось сохранить настройку высоты текста.");
    }
  }

  private int SelectedIndex => (Groups.SelectedItem as GroupRow)?.Index ?? -1;

  private void UpdateGroups(int selected)
  {
    updating = true;
    // Each group gives one row per distinct (Kind, Unit) pair, all carrying the group's index. A
    // group with 3 values of one pair and 2 of another yields two rows counting 3 and 2; a group
    // with no values yields none.
    var rows = groups.SelectMany((group, index) => group.Values
      .GroupBy(value => (value.Kind, value.Unit))
      .Select(series => new GroupRow(
        index, group.Name, AuditReport.TypeLabel(series.Key.Kind, series.Key.Unit), series.Count()))).ToArray();
    Groups.ItemsSource = rows;
    // Selects the group's first row, or nothing for -1.
    Groups.SelectedItem = rows.FirstOrDefault(row => row.Index == selected);
    updating = false;
    UpdateSelection();
    UpdateHeightField();
    UpdatePreview();
  }

  private void SelectedGroupChanged(object sender, SelectionChangedEventArgs args) { if (!updating && IsInitialized) UpdateSelection(); }

  private void UpdateSelection()
  {
    updating = true;
    var group = SelectedIndex < 0 ? null : groups[SelectedIndex];
    Remove.IsEnabled = Edit.IsEnabled = GroupName.IsEnabled = group is not null;
    GroupName.Text = group?.Name ?? "";
    Combine.IsEnabled = group?.CanCombine == true;
    Combine.IsChecked = group?.Combine == true;
    // The tooltip explains a disabled checkbox only when the group has sections whose units
    // prevent combining.
    Combine.ToolTip = group is { HasSections: true, CanCombine: false }
      ? "Объединить можно сечения с одинаковыми единицами."
      : "Свести Верх, Середину и Низ в одну строку ведомости.";
    updating = false;
  }

  private void AddGroup(object sender, RoutedEventArgs args) => Pick(-1);
  private void EditGroup(object sender, RoutedEventArgs args) => Pick(SelectedIndex);

  private void Pick(int index)
  {
    try
    {
      // The input scope is disposed when picking ends, even if it throws.
      using (NanoWpfInput.Start(document.Editor, this))
      {
        var group = AuditCad.Pick(document,
          index < 0 ? $"Группа {groups.Count + 1}" : groups[index].Name);
        // Null means picking was cancelled, and the list stays unchanged.
        if (group is null) return;
        if (index < 0) { index = groups.Count; groups.Add(group); }
        else groups[index] = group with { Combine = groups[index].Combine && group.CanCombine };
      }
    }
    catch (ArgumentException e)
    {
      Status.Text = Message(e.Message);
      return;
    }
    catch (Teigha.Runtime.Exception e)
    {
      Status.Text = e.Message;
      return;
    }

    // Selects the new or edited group and focuses its name for renaming.
    UpdateGroups(index);
    GroupName.Focus();
    GroupName.SelectAll();
  }

  private void RemoveGroup(object sender, RoutedEventArgs args)
  {
    if (SelectedIndex < 0) return;
    int index = SelectedIndex;
    groups.RemoveAt(index);
    // Keeps the selection at the same position, or at the new last row. Removing index 2 of 3
    // selects index 1, and emptying the list passes -1.
    UpdateGroups(Math.Min(index, groups.Count - 1));
  }

  private void NameChanged(object sender, TextChangedEventArgs args)
  {
    if (updating || !IsInitialized || SelectedIndex < 0) return;
    int index = SelectedIndex;
    groups[index] = groups[index] with { Name = GroupName.Text.Trim() };
    updating = true;
    // Rows are immutable records, so every row of the renamed group is replaced inside the
    // ItemsSource array. The query is copied first because the array changes during the loop.
    foreach (var row in Groups.Items.OfType<GroupRow>().Where(row => row.Index == index).ToArray())
    {
      var rows = (GroupRow[])Groups.ItemsSource;
      rows[Array.IndexOf(rows, row)] = row with { Name = groups[index].Name };
    }
    // Refresh can lose the selection, so it is restored by position.
    int selected = Groups.SelectedIndex;
    Groups.Items.Refresh();
    Groups.SelectedIndex = selected;
    updating = false;
    UpdatePreview();
  }

  private void CombineChanged(object sender, RoutedEventArgs args)
  {
    if (SelectedIndex < 0) return;
    groups[SelectedIndex] = groups[SelectedIndex] with { Combine = Combine.IsChecked == true };
    UpdatePreview();
  }

  private void OptionsChanged(object sender, RoutedEventArgs args)
  {
    if (!IsInitialized || updating) return;
    // When leaving automatic mode, the manual bounds start from the last calculated range.
    if (sender == Automatic && Automatic.IsChecked != true && report is not null)
    {
      updating = true;
      Lower.Text = AuditReport.Format(report.From);
      Upper.Text = AuditReport.Format(report.To);
      updating = false;
    }
    UpdatePreview();
  }

  private void UpdatePreview()
  {
    bool automatic = Automatic.IsChecked == true;
    ManualBounds.Visibility = automatic ? Visibility.Collapsed : Visibility.Visible;
    CalculatedBounds.Visibility = automatic ? Visibility.Visible : Visibility.Collapsed;
    // Everything is cleared and Insert disabled first, so any failure below leaves no stale report
    // to insert.
    Preview.ItemsSource = null;
    Preview.Columns.Clear();
    CalculatedBounds.Text = "";
    report = null;
    InsertButton.IsEnabled = false;
    if (groups.Count == 0) { Status.Text = "Добавьте группу, чтобы построить ведомость."; return; }
    try
    {
      // A bad text height blocks the preview too, not just the insert.
      TextHeightForInsert();
      report = AuditReport.Build(groups, new AuditOptions(
        Parse(Step.Text, "InvalidStep"), automatic ? null : Parse(Lower.Text, "InvalidBounds"),
        automatic ? null : Parse(Upper.Text, "InvalidBounds"), Vertical.IsChecked == true));
      CalculatedBounds.Text = $"{AuditReport.Format(report.From)}…{AuditReport.Format(report.To)}";
      for (int index = 0; index < report.Headers.Length; index++)
        Preview.Columns.Add(new DataGridTextColumn
        { Header = report.Headers[index], Binding = new System.Windows.Data.Binding($"[{index}]"), MinWidth = 54 });
      Preview.ItemsSource = report.Rows;
      int skipped = groups.Sum(group => group.Skipped);
      var notices = new List<string>();
      if (report.Outside > 0) notices.Add($"За пределами диапазонов — {report.Outside}");
      if (skipped > 0) notices.Add($"Пропущено объектов — {skipped}");
      // Empty when there is nothing to report.
      Status.Text = string.Join(". ", notices);
      InsertButton.IsEnabled = true;
    }
    catch (ArgumentException e) { Status.Text = Message(e.Message); }
  }

  private static double Parse(string text, string error)
  {
    // Commas become points, so "2,5" reads as 2.5. "1,000.5" becomes "1.000.5" and fails. IsFinite
    // rejects the "NaN" and "Infinity" forms that parsing accepts.
    if (double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float,
      CultureInfo.InvariantCulture, out double value) && double.IsFinite(value)) return value;
    throw new ArgumentException(error);
  }

  private void Insert(object sender, RoutedEventArgs args)
  {
    if (report is null) return;
    try
    {
      // The height is read before the point prompt, so a bad height never reaches the editor.
      double textHeight = TextHeightForInsert();
      using (NanoWpfInput.Start(document.Editor, this))
      {
        var prompt = document.Editor.GetPoint("\nУкажите точку вставки таблицы: ");
        if (prompt.Status != HostMgd.EditorInput.PromptStatus.OK) return;
        var ucs = document.Editor.CurrentUserCoordinateSystem;
        // The table direction is the UCS X axis flattened onto the world XY plane and normalised.
        // If that axis is nearly vertical, world X is used. The picked point is converted from UCS
        // to world coordinates.
        var xAxis = ucs.CoordinateSystem3d.Xaxis;
        var direction = new Teigha.Geometry.Vector3d(xAxis.X, xAxis.Y, 0);
        AuditCad.Insert(document.Database, report, prompt.Value.TransformBy(ucs),
          direction.Length > 1e-12 ? direction.GetNormal() : Teigha.Geometry.Vector3d.XAxis,
          textHeight);
      }

      // Settings are saved only after a successful insert, and setting DialogResult closes the
      // window.
      SaveTextHeight(textHeight);
      DialogResult = true;
    }
    catch (Teigha.Runtime.Exception e) { Status.Text = "Не удалось вставить таблицу. " + e.Message; }
  }

  /// <summary>
  /// Unknown codes get the generic build-failure message.
  /// </summary>
  private static string Message(string code) => code switch
  {
    "InvalidSample" => "В образце нет распознанного отклонения. Выберите другую подпись.",
    "NoValues" => "В выбранных объектах не найдено числовых отклонений.",
    "InvalidTextHeight" => "Введите высоту текста больше нуля.",
    "InvalidStep" => "Введите шаг диапазонов больше нуля.",
    "InvalidBounds" => "Введите две границы. Значение «От» должно быть меньше «До».",
    "InvalidIntervalCount" => "Допускается от 1 до 200 интервалов. " +
                               "Проверьте шаг и границы.",
    "InvalidGroupName" => "Введите наименование группы.",
    "IncompatibleSections" => "Объединить можно сечения с одинаковыми единицами.",
    _ => "Не удалось построить ведомость."
  };

  /// <summary>
  /// Index points into groups; Kind is the display label from AuditReport.TypeLabel.
  /// </summary>
  private sealed record GroupRow(int Index, string Name, string Kind, int Count);
}

/// <summary>
/// Persisted text-height choice: sample mode, plus the last manual height, which may be null.
/// </summary>
internal sealed record AuditHeightSettings(bool UseSample, double? ManualHeight)
{
  internal static string DefaultPath => System.IO.Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
    "GarvoLio", "GarvoLio Deviations", "Audit", "TableHeight.json");

  internal static AuditHeightSettings Load(string path)
  {
    try
    {
      var settings = System.Text.Json.JsonSerializer.Deserialize<AuditHeightSettings>(System.IO.File.ReadAllText(path));
      // A file is accepted when ManualHeight is null or a valid height. Otherwise, or when reading
      // or parsing fails, the default is used.
      if (settings is not null && (settings.ManualHeight is not { } stored || IsValid(stored))) return settings;
    }
    catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException
      or System.Text.Json.JsonException) { }
    // Default: sample mode, no manual height.
    return new(true, null);
  }

  internal void Save(string path)
  {
    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
    // Writing to a uniquely named temporary file and then moving it over the target means an
    // existing file is never left half written. The finally block removes the temporary file if
    // the write or move failed.
    string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
    try
    {
      System.IO.File.WriteAllText(temporary, System.Text.Json.JsonSerializer.Serialize(this));
      System.IO.File.Move(temporary, path, overwrite: true);
    }
    finally { System.IO.File.Delete(temporary); }
  }

  /// <summary>
  /// Finite and strictly positive; 0, negatives, NaN and infinities fail.
  /// </summary>
  internal static bool IsValid(double height) => double.IsFinite(height) && height > 0;
}
