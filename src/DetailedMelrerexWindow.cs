/*
 * Builds a WPF main window from an app definition. Each module gets a sidebar button and either a
 * custom view or a data grid with an entry form, and the window adds a dashboard, reports, an
 * in-memory log and a license page. Each module's records live in a DataTable of string columns,
 * keyed by module key. LoadData fills these tables from one JSON file at startup, and SaveData
 * rewrites the whole file after each save, delete, backup and window close. Every view shares one
 * content grid whose first child is the header; each Show method clears the rest and adds its own
 * body. Most views and actions first pass EnsureLicensedForAction, which re-reads the license
 * state before deciding.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.ObjectModel;
using MelrerexLicenseCore;

namespace TordeRel;

/// <summary>
/// Window built entirely in code from a MelrerexAppDefinition. Custom module views receive this
/// instance and use its public members to log, set the status line, read tables and persist data.
/// </summary>
public class DetailedMelrerexWindow : Window
{
    /// <summary>
    /// Source of the modules, fields, titles and app name. The app name also picks the license
    /// path, because the dashboard name skips the license checks.
    /// </summary>
    private readonly MelrerexAppDefinition _definition;
    /// <summary>
    /// Accent brush, parsed once from the definition's color string. It is shared by the metric
    /// numbers, the action buttons, the about page and custom views through AccentBrush.
    /// </summary>
    private readonly Brush _accent;
    /// <summary>
    /// JSON store in a data folder beside the executable, named by the definition. SaveData creates
    /// the folder when it is missing.
    /// </summary>
    private readonly string _dataPath;
    /// <summary>
    /// Folder for timestamped copies of the data file; BackupData creates it when needed.
    /// </summary>
    private readonly string _backupRoot;
    /// <summary>
    /// One DataTable per module key, matched case-insensitively. BuildTables fills it before any
    /// load, so LoadData and every view can index it without checking for a missing key.
    /// </summary>
    private readonly Dictionary<string, DataTable> _tables = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Sidebar buttons by key. A module whose key equals a fixed key such as dashboard replaces
    /// that entry here, while both buttons stay in the sidebar.
    /// </summary>
    private readonly Dictionary<string, Button> _moduleButtons = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Newest-first log lines, capped at 300 by AddAudit. It is an ObservableCollection, so the log
    /// view updates while it is on screen.
    /// </summary>
    private readonly ObservableCollection<string> _auditRows = new();
    /// <summary>
    /// Input control per field key for the standard module form on screen. ShowModule rebuilds it;
    /// GetControlValue and SetControlValue use it and ignore keys that are not in it.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _formControls = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Indented output keeps the data file readable; only SaveData uses these options.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Right-hand grid. Child 0 is the header dock panel, and row 1 holds whichever view is shown.
    /// </summary>
    private Grid _content;
    private StackPanel _sidebar;
    private TextBlock _title;
    private TextBlock _subtitle;
    private TextBlock _status;
    private TextBlock _licenseBadge;
    /// <summary>
    /// Grid of the last standard module page. Its selection decides whether a save updates a row or
    /// adds a new one.
    /// </summary>
    private DataGrid _grid;
    private StackPanel _form;
    /// <summary>
    /// Null until the dashboard has been shown once, which makes RefreshMetrics do nothing before
    /// that.
    /// </summary>
    private WrapPanel _metricPanel;
    private TextBlock _moduleHint;
    private ListBox _auditList;
    private TextBox _fullName;
    private TextBox _email;
    private TextBox _phone;
    private TextBox _licenseKey;
    private TextBox _deviceId;
    private TextBlock _licenseStatus;
    /// <summary>
    /// Module last opened by ShowModule, custom or standard. It stays null until then, and the
    /// form, delete and export handlers check for that.
    /// </summary>
    private MelrerexModuleDefinition _currentModule;
    /// <summary>
    /// Cached license result, set only by RefreshLicenseState, which runs before each gated action
    /// and on Loaded.
    /// </summary>
    private bool _unlocked;

    /// <summary>
    /// Sets up the window and its theme, then builds the tables, loads the stored rows and builds
    /// the shell, in that order. LoadData fills columns that BuildTables created, and the Loaded
    /// handler needs the badge that BuildShell creates.
    /// </summary>
    public DetailedMelrerexWindow(MelrerexAppDefinition definition)
    {
        _definition = definition;
        _accent = ParseBrush(definition.AccentColor);
        _dataPath = Path.Combine(AppContext.BaseDirectory, "data", definition.DataFileName);
        _backupRoot = Path.Combine(AppContext.BaseDirectory, "backups");

        Title = definition.Title;
        Width = 1320;
        Height = 820;
        MinWidth = 1100;
        MinHeight = 680;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(11, 17, 32));
        // Styles go into the window's own Resources before any control exists. Controls created
        // later pick them up as implicit styles keyed by type.
        ApplyDarkTheme();

        BuildTables();
        // When the data file does not exist, the freshly built tables simply stay empty.
        LoadData();
        BuildShell();

        // Only the dashboard app name skips startup validation; every other app runs it with its
        // name and version while the window is still being constructed.
        if (definition.AppName != "MelrerexDashboard")
        {
            MelrerexLicense.ValidateLicenseAtStartup(definition.AppName, definition.AppVersion);
        }

        // Deferred to Loaded so the badge update and the first view run once the window exists.
        // With no modules, the dashboard opens instead of the first module.
        Loaded += (_, _) =>
        {
            // Sets _unlocked and the badge first, although the gate inside the view below
            // refreshes again anyway.
            RefreshLicenseState();
            
            if (_definition.Modules.Count > 0)
            {
                ShowModule(_definition.Modules[0]);
            }
            else
            {
                ShowDashboard();
            }
        };
        
        // Writes the tables on every close. A write error is only added to the in-memory log,
        // which is lost with the window.
        Closing += (_, _) => SaveData();
    }

    /// <summary>
    /// Members for custom module views, which get this window as the second argument of
    /// CustomViewBuilder.
    /// </summary>
    public Brush AccentBrush => _accent;
    public void Log(string msg) => AddAudit(msg);
    /// <summary>
    /// Overwritten by the next SetHeader call, which every built-in view makes when it opens.
    /// </summary>
    public void SetStatusText(string text) => _status.Text = text;
    /// <summary>
    /// The Dictionary indexer throws KeyNotFoundException for a key with no module; the lookup
    /// ignores case.
    /// </summary>
    public DataTable GetTable(string key) => _tables[key];
    public void Save() => SaveData();
    /// <summary>
    /// Rows changed in memory are replaced by the file's contents when the file parses; a missing
    /// or null file leaves the tables as they are.
    /// </summary>
    public void Load() => LoadData();

    /// <summary>
    /// Registers implicit dark styles keyed by control type. Each BasedOn takes the style already
    /// found for that type, so these setters only override colors, padding and borders on top of
    /// it.
    /// </summary>
    private void ApplyDarkTheme()
    {
        var bg = Color.FromRgb(15, 23, 42);
        var header = Color.FromRgb(17, 24, 39);
        var line = Color.FromRgb(30, 41, 59);
        var text = Colors.White;
        var muted = Color.FromRgb(148, 163, 184);

        var comboStyle = new Style(typeof(ComboBox))
        {
            BasedOn = TryFindResource(typeof(ComboBox)) as Style
        };
        comboStyle.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(bg)));
        comboStyle.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(text)));
        comboStyle.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush(line)));
        Resources[typeof(ComboBox)] = comboStyle;

        var comboItemStyle = new Style(typeof(ComboBoxItem))
        {
            BasedOn = TryFindResource(typeof(ComboBoxItem)) as Style
        };
        comboItemStyle.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(bg)));
        comboItemStyle.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(text)));
        comboItemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 6, 8, 6)));
        // Hover changes the item background to the line color used for borders.
        var hover = new Trigger { Property = Control.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(line)));
        comboItemStyle.Triggers.Add(hover);
        Resources[typeof(ComboBoxItem)] = comboItemStyle;

        var dateStyle = new Style(typeof(DatePicker))
        {
            BasedOn = TryFindResource(typeof(DatePicker)) as Style
        };
        dateStyle.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(bg)));
        dateStyle.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(text)));
        dateStyle.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush(line)));
        Resources[typeof(DatePicker)] = dateStyle;

        var gridStyle = new Style(typeof(DataGrid))
        {
            BasedOn = TryFindResource(typeof(DataGrid)) as Style
        };
        gridStyle.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(bg)));
        gridStyle.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(text)));
        // Plain and alternating rows use the two dark tones so neighbouring rows stay
        // distinguishable.
        gridStyle.Setters.Add(new Setter(DataGrid.RowBackgroundProperty, new SolidColorBrush(bg)));
        gridStyle.Setters.Add(new Setter(DataGrid.AlternatingRowBackgroundProperty, new SolidColorBrush(header)));
        gridStyle.Setters.Add(new Setter(DataGrid.HorizontalGridLinesBrushProperty, new SolidColorBrush(line)));
        Resources[typeof(DataGrid)] = gridStyle;

        var rowStyle = new Style(typeof(DataGridRow))
        {
            BasedOn = TryFindResource(typeof(DataGridRow)) as Style
        };
        rowStyle.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(bg)));
        rowStyle.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(text)));
        var rowHover = new Trigger { Property = DataGridRow.IsMouseOverProperty, Value = true };
        rowHover.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(line)));
        rowStyle.Triggers.Add(rowHover);
        // Declared after the hover trigger, so a selected row under the mouse keeps the selection
        // background, because the later trigger wins when both apply.
        var rowSelected = new Trigger { Property = DataGridRow.IsSelectedProperty, Value = true };
        rowSelected.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(30, 58, 95))));
        rowStyle.Triggers.Add(rowSelected);
        Resources[typeof(DataGridRow)] = rowStyle;

        var cellStyle = new Style(typeof(DataGridCell))
        {
            BasedOn = TryFindResource(typeof(DataGridCell)) as Style
        };
        // Cells are transparent so the row background, including the hover and selection triggers,
        // shows through them.
        cellStyle.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        cellStyle.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(text)));
        cellStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        Resources[typeof(DataGridCell)] = cellStyle;

        var headerStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader))
        {
            BasedOn = TryFindResource(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader)) as Style
        };
        headerStyle.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(header)));
        headerStyle.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(muted)));
        headerStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 6, 8, 6)));
        Resources[typeof(System.Windows.Controls.Primitives.DataGridColumnHeader)] = headerStyle;

        var rowHeaderStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridRowHeader))
        {
            BasedOn = TryFindResource(typeof(System.Windows.Controls.Primitives.DataGridRowHeader)) as Style
        };
        // Zero width hides the row header strip of every DataGrid in the window.
        rowHeaderStyle.Setters.Add(new Setter(FrameworkElement.WidthProperty, 0.0));
        Resources[typeof(System.Windows.Controls.Primitives.DataGridRowHeader)] = rowHeaderStyle;

        var listBoxItemStyle = new Style(typeof(ListBoxItem))
        {
            BasedOn = TryFindResource(typeof(ListBoxItem)) as Style
        };
        listBoxItemStyle.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        listBoxItemStyle.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(text)));
        Resources[typeof(ListBoxItem)] = listBoxItemStyle;

        // Text boxes also set the caret brush, otherwise the caret could be hard to see on the
        // dark background.
        var textBoxStyle = new Style(typeof(TextBox))
        {
            BasedOn = TryFindResource(typeof(TextBox)) as Style
        };
        textBoxStyle.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(bg)));
        textBoxStyle.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(text)));
        textBoxStyle.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush(line)));
        textBoxStyle.Setters.Add(new Setter(System.Windows.Controls.Primitives.TextBoxBase.CaretBrushProperty, new SolidColorBrush(text)));
        Resources[typeof(TextBox)] = textBoxStyle;

        // Runs last because it overwrites the ComboBox and ComboBoxItem entries set above; if it
        // fails, the simpler styles from above remain.
        InstallDarkComboBoxTemplates();
    }

    /// <summary>
    /// Combo kutularının açık (krem) ana ekran ve seçim vurgusu olmasını kaldırır; TordeRel içindeki renklerle uyumludur.
    /// </summary>
    private void InstallDarkComboBoxTemplates()
    {
        try
        {
            // Replaces the whole ComboBox and ComboBoxItem templates, not just their colors. A
            // toggle button bound two-way to IsDropDownOpen opens a popup named PART_Popup that
            // holds the items. Items use a rounded border with separate hover and selected
            // backgrounds, and a disabled ComboBox is dimmed by opacity.
            var rd = (ResourceDictionary)System.Windows.Markup.XamlReader.Parse(
                """
                <ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
                    <Style TargetType='ComboBoxItem'>
                        <Setter Property='Background' Value='#0F172A'/>
                        <Setter Property='Foreground' Value='White'/>
                        <Setter Property='Padding' Value='10,8'/>
                        <Setter Property='HorizontalContentAlignment' Value='Stretch'/>
                        <Setter Property='Template'>
                            <Setter.Value>
                                <ControlTemplate TargetType='ComboBoxItem'>
                                    <Border x:Name='ItemRoot'
                                            Background='{TemplateBinding Background}'
                                            Padding='{TemplateBinding Padding}'
                                            CornerRadius='4'
                                            TextElement.Foreground='{TemplateBinding Foreground}'>
                                        <ContentPresenter/>
                                    </Border>
                                    <ControlTemplate.Triggers>
                                        <Trigger Property='IsMouseOver' Value='true'>
                                            <Setter TargetName='ItemRoot' Property='Background' Value='#1E293B'/>
                                            <Setter Property='Foreground' Value='White'/>
                                        </Trigger>
                                        <Trigger Property='IsSelected' Value='true'>
                                            <Setter TargetName='ItemRoot' Property='Background' Value='#2563EB'/>
                                            <Setter Property='Foreground' Value='White'/>
                                        </Trigger>
                                    </ControlTemplate.Triggers>
                                </ControlTemplate>
                            </Setter.Value>
                        </Setter>
                    </Style>
                    <Style TargetType='ComboBox'>
                        <Setter Property='Background' Value='#0F172A'/>
                        <Setter Property='Foreground' Value='White'/>
                        <Setter Property='BorderBrush' Value='#334155'/>
                        <Setter Property='BorderThickness' Value='1'/>
                        <Setter Property='Padding' Value='8,6'/>
                        <Setter Property='MinHeight' Value='36'/>
                        <Setter Property='HorizontalContentAlignment' Value='Left'/>
                        <Setter Property='VerticalContentAlignment' Value='Center'/>
                        <Setter Property='ItemContainerStyle' Value='{DynamicResource {x:Type ComboBoxItem}}'/>
                        <Setter Property='Template'>
                            <Setter.Value>
                                <ControlTemplate TargetType='ComboBox'>
                                    <Grid>
                                        <ToggleButton Focusable='false'
                                                      ClickMode='Press'
                                                      IsChecked='{Binding IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}'>
                                            <ToggleButton.Template>
                                                <ControlTemplate TargetType='ToggleButton'>
                                                    <Border x:Name='ToggleRoot'
                                                            Background='#0F172A'
                                                            BorderBrush='#334155'
                                                            BorderThickness='{Binding BorderThickness, RelativeSource={RelativeSource AncestorType=ComboBox}}'
                                                            CornerRadius='6'
                                                            TextElement.Foreground='White'>
                                                        <ContentPresenter/>
                                                    </Border>
                                                    <ControlTemplate.Triggers>
                                                        <Trigger Property='IsMouseOver' Value='true'>
                                                            <Setter TargetName='ToggleRoot' Property='Background' Value='#1E293B'/>
                                                        </Trigger>
                                                        <Trigger Property='IsPressed' Value='true'>
                                                            <Setter TargetName='ToggleRoot' Property='Background' Value='#334155'/>
                                                        </Trigger>
                                                    </ControlTemplate.Triggers>
                                                </ControlTemplate>
                                            </ToggleButton.Template>
                                            <Grid MinHeight='{TemplateBinding MinHeight}'>
                                                <ContentPresenter Content='{TemplateBinding SelectionBoxItem}'
                                                                  ContentTemplate='{TemplateBinding SelectionBoxItemTemplate}'
                                                                  ContentTemplateSelector='{TemplateBinding ItemTemplateSelector}'
                                                                  Margin='10,0,34,0'
                                                                  VerticalAlignment='Center'
                                                                  HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}'/>
                                                <TextBlock Text='v'
                                                           Foreground='#CBD5E1'
                                                           FontSize='13'
                                                           FontWeight='Bold'
                                                           HorizontalAlignment='Right'
                                                           VerticalAlignment='Center'
                                                           Margin='0,0,12,0'/>
                                            </Grid>
                                        </ToggleButton>
                                        <Popup x:Name='PART_Popup'
                                               Placement='Bottom'
                                               IsOpen='{TemplateBinding IsDropDownOpen}'
                                               AllowsTransparency='true'
                                               Focusable='false'
                                               PopupAnimation='Fade'>
                                            <Border Background='#0F172A'
                                                    BorderBrush='#334155'
                                                    BorderThickness='1'
                                                    CornerRadius='6'
                                                    TextElement.Foreground='White'
                                                    Width='{Binding ActualWidth, RelativeSource={RelativeSource TemplatedParent}}'
                                                    MaxHeight='{TemplateBinding MaxDropDownHeight}'>
                                                <ScrollViewer Margin='2' CanContentScroll='true'>
                                                    <ItemsPresenter/>
                                                </ScrollViewer>
                                            </Border>
                                        </Popup>
                                    </Grid>
                                    <ControlTemplate.Triggers>
                                        <Trigger Property='IsEnabled' Value='false'>
                                            <Setter Property='Opacity' Value='0.55'/>
                                        </Trigger>
                                    </ControlTemplate.Triggers>
                                </ControlTemplate>
                            </Setter.Value>
                        </Setter>
                    </Style>
                </ResourceDictionary>
                """);
            // Only the two styles are copied out by type key. The ComboBox style sets
            // ItemContainerStyle as a dynamic reference to the ComboBoxItem type key, so it
            // resolves to the item style stored here.
            Resources[typeof(ComboBoxItem)] = rd[typeof(ComboBoxItem)];
            Resources[typeof(ComboBox)] = rd[typeof(ComboBox)];
        }
        catch
        {
            /* Şablon paket uyumsuzsa sessiz devam; renkler üst seviye stiller ile kalır. */
        }
    }

    /// <summary>
    /// Lays out a fixed 260-pixel sidebar and a star-sized content column. The sidebar gets the
    /// brand, the version, the dashboard button, one button per module, the fixed pages and the
    /// license badge, in that order.
    /// </summary>
    private void BuildShell()
    {
        var shell = new Grid();
        shell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(260) });
        shell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Setting Content replaces whatever the window held; the theme lives in the window's
        // Resources, so it still applies to everything below.
        Content = shell;

        _sidebar = new StackPanel { Background = new SolidColorBrush(Color.FromRgb(17, 24, 39)) };
        Grid.SetColumn(_sidebar, 0);
        shell.Children.Add(_sidebar);

        _sidebar.Children.Add(new TextBlock
        {
            Text = _definition.Brand,
            Foreground = Brushes.White,
            FontWeight = FontWeights.Bold,
            FontSize = 22,
            Margin = new Thickness(22, 24, 22, 2)
        });
        _sidebar.Children.Add(new TextBlock
        {
            Text = "C# WPF v" + _definition.AppVersion,
            Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175)),
            Margin = new Thickness(22, 0, 22, 18)
        });

        AddSidebarButton("dashboard", "Dashboard", () => ShowDashboard());
        // Each lambda captures its own foreach variable, so every button opens its own module.
        foreach (var m in _definition.Modules)
        {
            AddSidebarButton(m.Key, m.Title, () => ShowModule(m));
        }

        AddSidebarButton("reports", "Raporlar", () => ShowReports());
        AddSidebarButton("logs", "Loglar", () => ShowAudit());
        AddSidebarButton("license", "Lisans Durumu", () => ShowLicense());
        AddSidebarButton("developer", "Geliştirici", () => ShowDeveloper());

        // Placeholder text until RefreshLicenseState runs from the Loaded handler.
        _licenseBadge = new TextBlock
        {
            Text = "Lisans kontrol ediliyor",
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(22, 24, 22, 4)
        };
        _sidebar.Children.Add(_licenseBadge);

        // Row 0 holds the header and row 1 the current view. ClearBody relies on the header being
        // the first child added here.
        _content = new Grid { Margin = new Thickness(28, 22, 28, 22) };
        _content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(_content, 1);
        shell.Children.Add(_content);

        var header = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 18) };
        Grid.SetRow(header, 0);
        _content.Children.Add(header);

        // Docked right and added before the titles, so the titles panel, added last, fills the
        // remaining width because LastChildFill is true.
        _status = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        DockPanel.SetDock(_status, Dock.Right);
        header.Children.Add(_status);

        var titles = new StackPanel();
        _title = new TextBlock
        {
            Text = _definition.Title,
            FontSize = 28,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White
        };
        _subtitle = new TextBlock
        {
            Text = _definition.Subtitle,
            Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175)),
            Margin = new Thickness(0, 4, 0, 0)
        };
        titles.Children.Add(_title);
        titles.Children.Add(_subtitle);
        header.Children.Add(titles);
    }

    /// <summary>
    /// Creates a flat, left-aligned button with a rounded hover template parsed from XAML on each
    /// call. It registers the button under its key and appends it to the sidebar, so buttons appear
    /// in call order.
    /// </summary>
    private void AddSidebarButton(string key, string text, Action action)
    {
        var button = new Button
        {
            Content = text,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(16, 4, 16, 4),
            Padding = new Thickness(14, 11, 14, 11),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Foreground = new SolidColorBrush(Color.FromRgb(229, 231, 235)),
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand
        };
        var style = System.Windows.Markup.XamlReader.Parse("""
            <Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'><Border x:Name='bd' Background='{TemplateBinding Background}' CornerRadius='6' Padding='{TemplateBinding Padding}'><ContentPresenter HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' VerticalAlignment='Center'/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='Background' Value='#1E293B'/><Setter Property='Foreground' Value='White'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>
        """) as Style;
        button.Style = style;
        // The click only runs the given action; license gating happens inside the Show methods,
        // not here.
        button.Click += (_, _) => action();
        _moduleButtons[key] = button;
        _sidebar.Children.Add(button);
    }

    /// <summary>
    /// Public entry for custom views. It builds the same button as the form actions, including the
    /// danger background when isDanger is true.
    /// </summary>
    public void AddStyledButton(Panel parent, string text, RoutedEventHandler handler, bool isDanger = false)
    {
        AddActionButton(parent, text, handler, isDanger);
    }

    /// <summary>
    /// Removes every child after the first one, so the header survives each view switch and the new
    /// view only has to add its body.
    /// </summary>
    private void ClearBody()
    {
        while (_content.Children.Count > 1)
        {
            _content.Children.RemoveAt(1);
        }
    }

    /// <summary>
    /// The status line is stamped with the current time and the app name each time a view opens. It
    /// shows when the view was opened, not a running clock.
    /// </summary>
    private void SetHeader(string title, string sub)
    {
        _title.Text = title;
        _subtitle.Text = sub;
        _status.Text = $"{DateTime.Now:dd.MM.yyyy HH:mm} | {_definition.AppName}";
    }

    /// <summary>
    /// Builds a scrollable page with metric cards followed by one bordered row per module, showing
    /// its title, workflow hint and row count. The row counts are read only when the page is built.
    /// </summary>
    private void ShowDashboard()
    {
        if (!EnsureLicensedForAction("Dashboard")) return;
        ClearBody();
        SetHeader(_definition.Title, _definition.Subtitle);
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var stack = new StackPanel();
        scroll.Content = stack;
        Grid.SetRow(scroll, 1);
        _content.Children.Add(scroll);

        // Replaces the panel reference, so later RefreshMetrics calls after saves and deletes
        // redraw this page's cards.
        _metricPanel = new WrapPanel { Margin = new Thickness(0, 0, 0, 18) };
        stack.Children.Add(_metricPanel);
        RefreshMetrics();

        foreach (var m in _definition.Modules)
        {
            var row = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(17, 24, 39)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(18),
                Margin = new Thickness(0, 0, 0, 10)
            };
            var dock = new DockPanel();
            row.Child = dock;
            var right = new TextBlock
            {
                Text = $"{_tables[m.Key].Rows.Count} kayit",
                Foreground = _accent,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(right, Dock.Right);
            dock.Children.Add(right);
            dock.Children.Add(new TextBlock
            {
                Text = m.Title + "  |  " + m.WorkflowHint,
                Foreground = Brushes.White,
                TextWrapping = TextWrapping.Wrap
            });
            stack.Children.Add(row);
        }
    }

    /// <summary>
    /// Opens a module either through its custom builder or as the standard grid-and-form page. It
    /// records _currentModule before either path, so the form and export handlers know which table
    /// to use.
    /// </summary>
    private void ShowModule(MelrerexModuleDefinition module)
    {
        if (!EnsureLicensedForAction(module.Title)) return;
        _currentModule = module;
        ClearBody();
        SetHeader(module.Title, module.Subtitle);

        // A custom builder gets an empty stack panel inside a scroll viewer, plus this window, and
        // owns everything shown. No grid or form controls are created on this path, so _grid and
        // _formControls keep their earlier values.
        if (module.CustomViewBuilder != null)
        {
            var customScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var customPanel = new StackPanel();
            customScroll.Content = customPanel;
            Grid.SetRow(customScroll, 1);
            _content.Children.Add(customScroll);
            module.CustomViewBuilder(customPanel, this);
            return;
        }

        var page = new Grid();
        // Two-to-one split between table and form, with the form column kept at least 320 pixels
        // wide.
        page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 320 });
        Grid.SetRow(page, 1);
        _content.Children.Add(page);

        var tableHost = new Grid();
        tableHost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        tableHost.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(tableHost, 0);
        page.Children.Add(tableHost);

        _moduleHint = new TextBlock
        {
            Text = module.WorkflowHint,
            Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        };
        tableHost.Children.Add(_moduleHint);

        // Bound to the table's DefaultView and read-only. Records are only edited through the
        // form, never in the cells.
        _grid = new DataGrid
        {
            ItemsSource = _tables[module.Key].DefaultView,
            IsReadOnly = true,
            AutoGenerateColumns = true,
            CanUserAddRows = false,
            SelectionMode = DataGridSelectionMode.Single,
            Background = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
            Foreground = Brushes.White,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            RowHeight = 34,
            Margin = new Thickness(0, 28, 0, 0)
        };
        // Hides the _id column, takes captions from GetColumnHeader and makes the column keyed not
        // 280 pixels wide, all others 150.
        _grid.AutoGeneratingColumn += (_, e) =>
        {
            if (e.PropertyName == "_id")
            {
                e.Cancel = true;
                return;
            }
            e.Column.Header = GetColumnHeader(module, e.PropertyName ?? "");
            e.Column.Width = e.PropertyName == "not" ? 280.0 : 150.0;
        };
        // Selecting a row copies its values into the form, which makes the next save update that
        // row instead of adding one.
        _grid.SelectionChanged += (_, _) => FillFormFromSelection();
        Grid.SetRow(_grid, 1);
        tableHost.Children.Add(_grid);

        // Drops the previous module's controls before this module's fields register theirs.
        _formControls.Clear();
        var formScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(18, 0, 0, 0) };
        Grid.SetColumn(formScroll, 1);
        page.Children.Add(formScroll);

        var formBox = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(17, 24, 39)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(18)
        };
        _form = new StackPanel();
        _form.Children.Add(new TextBlock
        {
            Text = module.SingularName + " Formu",
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            Margin = new Thickness(0, 0, 0, 10)
        });

        // Controls are added in field order. A repeated field key shows two controls, but only the
        // later one is registered, read and written.
        foreach (var field in module.Fields)
        {
            AddFieldControl(field);
        }

        // Reassigning ItemsSource after a save or delete rebinds the grid to the table's current
        // default view.
        AddActionButton(_form, module.SingularName + " Kaydet", (_, _) => {
            SaveCurrentRecord();
            _grid.ItemsSource = _tables[module.Key].DefaultView;
        });
        AddActionButton(_form, "Seçili Kaydı Sil", (_, _) => {
            DeleteSelectedRecord();
            _grid.ItemsSource = _tables[module.Key].DefaultView;
        }, true);
        AddActionButton(_form, "Formu Temizle", (_, _) => ClearForm());
        AddActionButton(_form, "CSV Dışa Aktar", (_, _) => ExportCurrentModuleCsv());
        AddActionButton(_form, "Veri Yedekle", (_, _) => BackupData());

        formBox.Child = _form;
        formScroll.Content = formBox;
        // The first clear fills autonumber codes and date defaults, so the form opens ready for a
        // new record.
        ClearForm();
    }

    /// <summary>
    /// Adds a label, marked with an asterisk when the field is required, then a control chosen by
    /// field type, compared case-insensitively. select gives a ComboBox, date a DatePicker,
    /// autonumber a read-only TextBox, and any other type a wrapping TextBox.
    /// </summary>
    private void AddFieldControl(MelrerexFieldDefinition field)
    {
        _form.Children.Add(new TextBlock
        {
            Text = field.Required ? field.Label + " *" : field.Label,
            Foreground = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 8, 0, 4)
        });

        FrameworkElement control;
        if (field.Type.Equals("select", StringComparison.OrdinalIgnoreCase))
        {
            var items = new List<string>();
            // Optional selects get an empty first item, so no value is a valid choice; options A
            // and B give the list empty, A, B with the empty item selected. Required selects start
            // on their first option, or on nothing when there are no options.
            if (!field.Required)
            {
                items.Add("");
            }
            items.AddRange(field.Options);
            control = new ComboBox
            {
                ItemsSource = items,
                SelectedIndex = items.Count > 0 ? 0 : -1,
                MinHeight = 34
            };
        }
        else if (field.Type.Equals("date", StringComparison.OrdinalIgnoreCase))
        {
            // New forms default to today, and SetControlValue falls back to today too.
            control = new DatePicker
            {
                SelectedDate = DateTime.Today,
                MinHeight = 34
            };
        }
        else if (field.Type.Equals("autonumber", StringComparison.OrdinalIgnoreCase))
        {
            // Read-only because ClearForm generates its value.
            control = new TextBox
            {
                MinHeight = 34,
                IsReadOnly = true,
                VerticalContentAlignment = VerticalAlignment.Center
            };
        }
        else
        {
            control = new TextBox
            {
                MinHeight = 34,
                TextWrapping = TextWrapping.Wrap,
                VerticalContentAlignment = VerticalAlignment.Center
            };
        }

        control.Margin = new Thickness(0, 0, 0, 4);
        _form.Children.Add(control);
        // Registered by key so GetControlValue and SetControlValue can reach the control; a later
        // field with the same key replaces this entry.
        _formControls[field.Key] = control;
    }

    /// <summary>
    /// Builds a full-width button in the accent brush, or the danger brush when isDanger is true.
    /// Its template centers the content and drops to 85 percent opacity on hover.
    /// </summary>
    private void AddActionButton(Panel parent, string text, RoutedEventHandler handler, bool isDanger = false)
    {
        var button = new Button
        {
            Content = text,
            Background = isDanger ? new SolidColorBrush(Color.FromRgb(220, 38, 38)) : _accent,
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 8, 0, 0),
            FontWeight = FontWeights.Bold,
            Cursor = Cursors.Hand
        };
        var style = System.Windows.Markup.XamlReader.Parse("""
            <Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'><Border x:Name='bd' Background='{TemplateBinding Background}' CornerRadius='6' Padding='{TemplateBinding Padding}'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='Opacity' Value='0.85'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>
        """) as Style;
        button.Style = style;
        // The handler is attached as given, so async lambdas passed in run as async void event
        // handlers on the UI thread.
        button.Click += handler;
        parent.Children.Add(button);
    }

    /// <summary>
    /// Copies the selected row into the form. It does nothing when no module is open or nothing is
    /// selected, which is the case after ClearForm unselects the grid.
    /// </summary>
    private void FillFormFromSelection()
    {
        if (_currentModule == null)
        {
            return;
        }
        if (_grid.SelectedItem is not DataRowView row)
        {
            return;
        }
        foreach (var field in _currentModule.Fields)
        {
            // A field with no matching column gets an empty value, and null cells also become
            // empty before SetControlValue runs.
            SetControlValue(field.Key, row.Row.Table.Columns.Contains(field.Key) ? row.Row[field.Key]?.ToString() ?? "" : "");
        }
    }

    /// <summary>
    /// Unselects the grid first, so the next save adds a new row. Then it resets every field:
    /// autonumbers get a fresh code, and other fields get an empty value or today's date.
    /// </summary>
    private void ClearForm()
    {
        _grid?.UnselectAll();
        foreach (var field in _currentModule?.Fields ?? Enumerable.Empty<MelrerexFieldDefinition>())
        {
            if (field.Type.Equals("autonumber", StringComparison.OrdinalIgnoreCase))
            {
                // The code is the first three letters of the key in upper case, or DOC for shorter
                // keys, then yyMMdd and a random number from 1000 to 9998. A key such as invoice
                // gives INV, a dash, the date and the number.
                SetControlValue(field.Key, $"{(field.Key.Length >= 3 ? field.Key.Substring(0, 3).ToUpperInvariant() : "DOC")}-{DateTime.Now:yyMMdd}-{new Random().Next(1000, 9999)}");
            }
            else
            {
                // Only the exact lowercase date type gets an ISO date string here. For other
                // casings the empty value still ends on today, because SetControlValue falls back
                // to today for a DatePicker.
                SetControlValue(field.Key, field.Type == "date" ? DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "");
            }
        }
    }

    /// <summary>
    /// Validates the required fields, writes all form values into the selected row or a new one,
    /// then persists the whole store, logs the action, redraws the metrics and resets the form.
    /// </summary>
    private void SaveCurrentRecord()
    {
        if (_currentModule == null || !EnsureLicensedForAction("Kaydetme")) return;
        // A required field fails when its control yields only whitespace, which includes the empty
        // item of a select. The first failing field is reported, and nothing is written.
        foreach (var field in _currentModule.Fields.Where(f => f.Required))
        {
            if (string.IsNullOrWhiteSpace(GetControlValue(field.Key)))
            {
                MessageBox.Show(field.Label + " alani zorunludur.", _definition.AppName);
                return;
            }
        }

        var table = _tables[_currentModule.Key];
        // Invariant, year-first timestamp to the minute, so the text order of _updated follows
        // time order, which ShowReports relies on.
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        var selected = _grid.SelectedItem as DataRowView;
        // No selected grid row means a new record. ClearForm unselects after each save, so saving
        // twice without selecting creates two rows.
        bool isNew = selected == null;
        DataRow row;
        if (isNew)
        {
            row = table.NewRow();
            // Only new rows get a 32-character hex id and a creation time; updates keep both.
            row["_id"] = Guid.NewGuid().ToString("N");
            row["_created"] = now;
            table.Rows.Add(row);
        }
        else
        {
            row = selected.Row;
        }

        row["_updated"] = now;
        // Every field is overwritten from the form, including fields the user left empty.
        foreach (var field in _currentModule.Fields)
        {
            row[field.Key] = GetControlValue(field.Key);
        }

        // Persists before logging and clearing. A failed write is logged by SaveData, but the log
        // line below still reports the save.
        SaveData();
        AddAudit(_currentModule.Title + ": " + (isNew ? "yeni" : "guncelleme") + " kaydedildi.");
        RefreshMetrics();
        ClearForm();
    }

    /// <summary>
    /// Removes the selected row after a yes/no confirmation, then persists, logs, redraws the
    /// metrics and clears the form. With no selection it only shows a hint.
    /// </summary>
    private void DeleteSelectedRecord()
    {
        if (_currentModule == null || !EnsureLicensedForAction("Silme")) return;
        if (_grid.SelectedItem is not DataRowView row)
        {
            MessageBox.Show("Silmek icin kayit secin.");
            return;
        }
        if (MessageBox.Show("Secili kayit silinsin mi?", _definition.AppName, MessageBoxButton.YesNo) != MessageBoxResult.Yes)
        {
            return;
        }
        // DataRow.Delete marks the row as Deleted, or removes it outright if it was added and
        // never accepted. SaveData and the CSV export both skip Deleted rows.
        row.Row.Delete();
        SaveData();
        AddAudit(_currentModule.Title + ": kayit silindi.");
        RefreshMetrics();
        ClearForm();
    }

    /// <summary>
    /// Lists each module with its row count and latest _updated value, computed once when the page
    /// opens.
    /// </summary>
    private void ShowReports()
    {
        if (!EnsureLicensedForAction("Raporlar")) return;
        ClearBody();
        SetHeader("Raporlar", "Modul yogunlugu ve kayit adetleri");
        var panel = new StackPanel();
        Grid.SetRow(panel, 1);
        _content.Children.Add(panel);
        foreach (var m in _definition.Modules)
        {
            var table = _tables[m.Key];
            // Max compares the timestamps as strings, which matches time order for the yyyy-MM-dd
            // HH:mm form. A table with no non-empty value shows a dash.
            var last = table.AsEnumerable().Select(r => r["_updated"]?.ToString()).Where(v => !string.IsNullOrWhiteSpace(v)).DefaultIfEmpty("-").Max();
            panel.Children.Add(new TextBlock
            {
                Text = $"{m.Title}: {table.Rows.Count} kayit | Son: {last}",
                FontSize = 16,
                Foreground = Brushes.White,
                Margin = new Thickness(0, 0, 0, 10)
            });
        }
    }

    /// <summary>
    /// Binds the list to _auditRows, so entries logged while the view is open appear at the top
    /// without rebuilding it.
    /// </summary>
    private void ShowAudit()
    {
        if (!EnsureLicensedForAction("Loglar")) return;
        ClearBody();
        SetHeader("Loglar", "Uygulama ici islem gecmisi");
        _auditList = new ListBox
        {
            ItemsSource = _auditRows,
            Background = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
            Foreground = Brushes.White,
            Padding = new Thickness(8)
        };
        Grid.SetRow(_auditList, 1);
        _content.Children.Add(_auditList);
    }

    /// <summary>
    /// Not gated, because EnsureLicensedForAction sends locked users here. It builds a registration
    /// form on the left and a status panel on the right.
    /// </summary>
    private void ShowLicense()
    {
        ClearBody();
        SetHeader("Lisans Durumu / Kayit", "15 gunluk deneme, lisans anahtari ve API kontrolu");
        var page = new Grid();
        page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(420) });
        page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(page, 1);
        _content.Children.Add(page);

        var left = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(17, 24, 39)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(20),
            Margin = new Thickness(0, 0, 18, 0)
        };
        Grid.SetColumn(left, 0);
        page.Children.Add(left);

        var form = new StackPanel();
        left.Child = form;
        form.Children.Add(new TextBlock { Text = "Kayit Bilgileri", FontSize = 20, FontWeight = FontWeights.Bold, Foreground = Brushes.White });
        _fullName = AddLicenseTextBox(form, "Ad soyad");
        _email = AddLicenseTextBox(form, "E-posta");
        _phone = AddLicenseTextBox(form, "Telefon");
        // The device id comes from the license library and is shown read-only; CheckApiAsync sends
        // the same id in its payload.
        _deviceId = AddLicenseTextBox(form, "Cihaz kimligi");
        _deviceId.Text = MelrerexLicense.GetDeviceId();
        _deviceId.IsReadOnly = true;
        _licenseKey = AddLicenseTextBox(form, "Lisans anahtari");
        // The handlers start on the UI thread, so after each await the methods can update the text
        // boxes and the status block directly.
        AddActionButton(form, "15 Gun Deneme Baslat", async (_, _) => await StartTrialAsync());
        AddActionButton(form, "Lisans Anahtari Aktif Et", async (_, _) => await ActivateLicenseAsync());
        AddActionButton(form, "API Kontrol Et", async (_, _) => await CheckApiAsync(true));

        var right = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(17, 24, 39)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(20)
        };
        Grid.SetColumn(right, 1);
        page.Children.Add(right);
        var sp = new StackPanel();
        right.Child = sp;
        // Filled from _unlocked as it stood at the last refresh; the trial and activation handlers
        // rewrite it afterwards.
        _licenseStatus = new TextBlock
        {
            Text = BuildLicenseStatusText(),
            FontSize = 16,
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap
        };
        sp.Children.Add(_licenseStatus);
        sp.Children.Add(new TextBlock
        {
            Text = "Lokal aktivasyon dosyasi olusturulmadan API tek basina uygulamayi acmaz.",
            Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 18, 0, 0)
        });
    }

    /// <summary>
    /// Static about page: an accent circle, the suite name and version, four contact cards, an info
    /// card and a button that opens the web site.
    /// </summary>
    private void ShowDeveloper()
    {
        ClearBody();
        SetHeader("Geliştirici", "Hakkında ve İletişim");

        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var sp = new StackPanel { MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Left };
        scroll.Content = sp;
        Grid.SetRow(scroll, 1);
        _content.Children.Add(scroll);

        var headerRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 24)
        };
        var logoEllipse = new System.Windows.Shapes.Ellipse
        {
            Width = 56,
            Height = 56,
            Fill = _accent,
            Margin = new Thickness(0, 0, 16, 0)
        };
        headerRow.Children.Add(logoEllipse);

        var titleStack = new StackPanel();
        titleStack.Children.Add(new TextBlock
        {
            Text = "Melrerex Suite",
            FontSize = 26,
            FontWeight = FontWeights.Black,
            Foreground = Brushes.White
        });
        titleStack.Children.Add(new TextBlock
        {
            Text = "C# WPF v" + _definition.AppVersion,
            Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
            Margin = new Thickness(0, 4, 0, 0)
        });
        headerRow.Children.Add(titleStack);
        sp.Children.Add(headerRow);

        AddDevCard(sp, "GELİŞTİRİCİ", "Deniz Yildiz");
        AddDevCard(sp, "E-POSTA", "deniz.yildiz@example.com");
        AddDevCard(sp, "TELEFON", "0500 000 00 00");
        AddDevCard(sp, "WEB SİTESİ", "www.safirsuite.example");

        var infoCard = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(17, 24, 39)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(22, 18, 22, 18),
            Margin = new Thickness(0, 24, 0, 0)
        };
        var infoSp = new StackPanel();
        infoSp.Children.Add(new TextBlock
        {
            Text = "© 2026 Melrerex Suite - Tüm Hakları Saklıdır. Melrerex Suite tarafından geliştirilmiştir.",
            Foreground = Brushes.White,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10)
        });
        infoSp.Children.Add(new TextBlock
        {
            Text = "www.safirsuite.example",
            Foreground = _accent,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 10)
        });
        infoSp.Children.Add(new TextBlock
        {
            Text = "C#, Python, C++ ve özel yazılım projeleri geliştirmek için bizimle iletişime geçebilirsiniz.",
            Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10)
        });
        infoSp.Children.Add(new TextBlock
        {
            Text = "İletişim: deniz.yildiz@example.com",
            Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184))
        });
        infoSp.Children.Add(new TextBlock
        {
            Text = "0500 000 00 00",
            Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184))
        });
        infoCard.Child = infoSp;
        sp.Children.Add(infoCard);

        AddActionButton(sp, "Web Sitesini Aç", (_, _) =>
        {
            // With UseShellExecute the shell opens the address in the default browser; any failure
            // is swallowed, so the button then does nothing.
            try { Process.Start(new ProcessStartInfo { FileName = "https://www.safirsuite.example", UseShellExecute = true }); }
            catch { }
        });
    }

    /// <summary>
    /// Builds a bordered card with a small muted caption above a bold value and appends it to
    /// parent.
    /// </summary>
    private void AddDevCard(StackPanel parent, string label, string value)
    {
        var card = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(17, 24, 39)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(18, 12, 18, 12),
            Margin = new Thickness(0, 0, 0, 8)
        };
        var sp = new StackPanel();
        sp.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
            FontSize = 10,
            FontWeight = FontWeights.Black,
            Margin = new Thickness(0, 0, 0, 4)
        });
        sp.Children.Add(new TextBlock
        {
            Text = value,
            Foreground = Brushes.White,
            FontSize = 15,
            FontWeight = FontWeights.Bold
        });
        card.Child = sp;
        parent.Children.Add(card);
    }

    /// <summary>
    /// Adds a caption and an empty text box to parent and returns the box, so the caller can keep
    /// it in a field.
    /// </summary>
    private TextBox AddLicenseTextBox(Panel parent, string label)
    {
        parent.Children.Add(new TextBlock { Text = label, Foreground = new SolidColorBrush(Color.FromRgb(203, 213, 225)), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 4) });
        var box = new TextBox { MinHeight = 34, VerticalContentAlignment = VerticalAlignment.Center };
        parent.Children.Add(box);
        return box;
    }

    /// <summary>
    /// Requires name, e-mail and phone. It starts a local trial with the trimmed values, then
    /// quietly contacts the API, refreshes the license state and rewrites the status text.
    /// </summary>
    private async System.Threading.Tasks.Task StartTrialAsync()
    {
        if (string.IsNullOrWhiteSpace(_fullName.Text) || string.IsNullOrWhiteSpace(_email.Text) || string.IsNullOrWhiteSpace(_phone.Text))
        {
            MessageBox.Show("Ad soyad, e-posta ve telefon zorunludur.");
            return;
        }
        // The result only chooses the log message; the license state is re-read below either way.
        var ok = MelrerexLicense.StartTrialLocal(_fullName.Text.Trim(), _email.Text.Trim(), _phone.Text.Trim(), _definition.AppName);
        AddAudit(ok ? "15 gunluk deneme baslatildi." : "Deneme baslatilamadi.");
        // Runs with showMessage false, so API problems only reach the log and never block the
        // trial.
        await CheckApiAsync(false);
        // Must run before BuildLicenseStatusText, which reads the cached _unlocked.
        RefreshLicenseState();
        _licenseStatus.Text = BuildLicenseStatusText();
    }

    /// <summary>
    /// Same flow as the trial, but with the trimmed license key. An empty key stops with a message
    /// before anything is stored.
    /// </summary>
    private async System.Threading.Tasks.Task ActivateLicenseAsync()
    {
        if (string.IsNullOrWhiteSpace(_licenseKey.Text))
        {
            MessageBox.Show("Lisans anahtari giriniz.");
            return;
        }
        var ok = MelrerexLicense.ActivateLocal(_licenseKey.Text.Trim(), _definition.AppName);
        AddAudit(ok ? "Lisans anahtari kaydedildi." : "Lisans gecersiz.");
        await CheckApiAsync(false);
        RefreshLicenseState();
        _licenseStatus.Text = BuildLicenseStatusText();
    }

    /// <summary>
    /// Calls GET /health and then POST /api/devices/register with the device id, app name, version
    /// and machine name. It logs one status line and shows it in a message box only when
    /// showMessage is true.
    /// </summary>
    private async System.Threading.Tasks.Task CheckApiAsync(bool showMessage)
    {
        try
        {
            var baseUrl = await LoadApiBaseUrlAsync();
            // A new client for each check, with a three-second timeout per request. An invalid
            // base URL throws here and lands in the catch like a network error.
            using var client = new HttpClient { BaseAddress = new Uri(baseUrl), Timeout = TimeSpan.FromSeconds(3) };
            var payload = new
            {
                deviceId = MelrerexLicense.GetDeviceId(),
                softwareName = _definition.AppName,
                appName = _definition.AppName,
                version = _definition.AppVersion,
                pcName = Environment.MachineName,
                productSecret = "PRODUCT_SECRET_PLACEHOLDER"
            };
            using var health = await client.GetAsync("/health");
            using var register = await client.PostAsJsonAsync("/api/devices/register", payload);
            // A failed health status still reads cevap var, because a response arrived. The
            // register result is shown as its numeric HTTP code, for example 404.
            var status = $"API: {(health.IsSuccessStatusCode ? "acik" : "cevap var")} | Register: {(int)register.StatusCode}";
            AddAudit(status);
            if (showMessage)
            {
                MessageBox.Show(status);
            }
        }
        catch (Exception ex)
        {
            // Timeouts, refused connections and bad URLs all end here; the exception message is
            // logged with the local-mode prefix.
            var status = "API lokal modda: " + ex.Message;
            AddAudit(status);
            if (showMessage)
            {
                MessageBox.Show(status);
            }
        }
    }

    /// <summary>
    /// Reads BaseUrl from a JSON file beside the executable. A missing file, invalid JSON, a
    /// non-string value, a null value or a missing BaseUrl key all give the built-in local address.
    /// </summary>
    private async System.Threading.Tasks.Task<string> LoadApiBaseUrlAsync()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "melrerex-api.json");
        if (!File.Exists(path))
        {
            return "http://127.0.0.1:5088";
        }
        try
        {
            await using var stream = File.OpenRead(path);
            var doc = await JsonSerializer.DeserializeAsync<Dictionary<string, string>>(stream);
            // The key is matched case-sensitively, and trailing slashes are trimmed from the value
            // before it becomes the client's BaseAddress.
            return doc != null && doc.TryGetValue("BaseUrl", out var url) ? url.TrimEnd('/') : "http://127.0.0.1:5088";
        }
        catch
        {
            return "http://127.0.0.1:5088";
        }
    }

    /// <summary>
    /// Re-reads the license state on every call. It lets through the two license page names, and
    /// any action while unlocked. Otherwise it warns, opens the license page and returns false, and
    /// callers must stop.
    /// </summary>
    private bool EnsureLicensedForAction(string action)
    {
        RefreshLicenseState();
        if (action == "License" || action == "Lisans Durumu")
        {
            return true;
        }
        if (!_unlocked)
        {
            System.Windows.MessageBox.Show("Bu işlem için aktif bir lisans gereklidir. Lütfen Lisans sayfasından aktifleştirin.", _definition.AppName, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            // Replaces the current body, so the view the caller wanted never appears.
            ShowLicense();
            return false;
        }
        return true;
    }

    /// <summary>
    /// The dashboard app name is always unlocked. Other apps ask the license library, and the badge
    /// text and color follow the result.
    /// </summary>
    private void RefreshLicenseState()
    {
        if (_definition.AppName == "MelrerexDashboard")
        {
            _unlocked = true;
            _licenseBadge.Text = "Master Dashboard (Yetkili)";
            _licenseBadge.Foreground = new SolidColorBrush(Color.FromRgb(134, 239, 172));
        }
        else
        {
            _unlocked = MelrerexLicense.HasUsableLicense(_definition.AppName);
            _licenseBadge.Text = _unlocked ? "Lisans aktif | Suite acik" : "Kullanim kilitli (Test Modu)";
            _licenseBadge.Foreground = _unlocked ? new SolidColorBrush(Color.FromRgb(134, 239, 172)) : new SolidColorBrush(Color.FromRgb(253, 186, 116));
        }
        
        // Every sidebar button is enabled and fully opaque in both states. Locked users are
        // stopped by EnsureLicensedForAction, not by disabled buttons.
        foreach (var k in _moduleButtons.Keys.ToList())
        {
            _moduleButtons[k].IsEnabled = true;
            _moduleButtons[k].Opacity = 1.0;
        }
    }
    /// <summary>
    /// Builds the license page text from the cached _unlocked, so RefreshLicenseState must run
    /// first.
    /// </summary>
    private string BuildLicenseStatusText()
    {
        if (!_unlocked)
        {
            return "Durum: Kilitli\nCihaz: " + MelrerexLicense.GetDeviceId() + "\nGerekli: Deneme veya lisans aktif edin.";
        }
        return "Durum: Aktif\nCihaz: " + MelrerexLicense.GetDeviceId() + "\nModel: SINGLE_LICENSE";
    }

    /// <summary>
    /// Creates one table per module: the _id, _created and _updated columns first, then one column
    /// per field key. The Add(name) overload makes string columns. A key already present is not
    /// added again, and a repeated module key leaves the later table in place.
    /// </summary>
    private void BuildTables()
    {
        foreach (var m in _definition.Modules)
        {
            var table = new DataTable(m.Key);
            table.Columns.Add("_id");
            table.Columns.Add("_created");
            table.Columns.Add("_updated");
            foreach (var field in m.Fields)
            {
                if (!table.Columns.Contains(field.Key))
                {
                    table.Columns.Add(field.Key);
                }
            }
            _tables[m.Key] = table;
        }
    }

    private void LoadData()
    {
        try
        {
            if (!File.Exists(_dataPath))
            {
                return;
            }
            // Expects a JSON object that maps module keys to arrays of objects with string values;
            // any other value type throws and is caught below.
            var payload = JsonSerializer.Deserialize<Dictionary<string, List<Dictionary<string, string>>>>(File.ReadAllText(_dataPath));
            if (payload == null)
            {
                return;
            }
            // Load() reads the file again, so every table is emptied first and no row is added twice.
            foreach (var t in _tables.Values)
            {
                t.Clear();
            }
            foreach (var m in _definition.Modules)
            {
                // A module key missing from the file leaves that table empty, and file keys for
                // unknown modules are ignored. Matching is case-sensitive here, because the
                // deserialized dictionary uses the default comparer.
                if (!payload.TryGetValue(m.Key, out var rows))
                {
                    continue;
                }
                var table = _tables[m.Key];
                foreach (var item in rows)
                {
                    var row = table.NewRow();
                    foreach (DataColumn c in table.Columns)
                    {
                        // Each table column takes the item's value or an empty string, so older
                        // files without a newer field still load. Item keys without a column are
                        // dropped.
                        row[c.ColumnName] = item.TryGetValue(c.ColumnName, out var v) ? v : "";
                    }
                    table.Rows.Add(row);
                }
            }
            AddAudit("Veri yuklendi.");
        }
        catch (Exception ex)
        {
            // Any failure is only logged. Tables that were emptied before the failure keep
            // whatever rows were added up to that point.
            AddAudit("Veri yukleme hatasi: " + ex.Message);
        }
    }

    /// <summary>
    /// Rebuilds the whole payload from every module table and overwrites the file in one write.
    /// Deleted rows are skipped, and every cell is written as text.
    /// </summary>
    private void SaveData()
    {
        try
        {
            // Creates the data folder on the first save; _dataPath always includes a folder, so
            // GetDirectoryName has one to return.
            Directory.CreateDirectory(Path.GetDirectoryName(_dataPath)!);
            var payload = new Dictionary<string, List<Dictionary<string, string>>>(StringComparer.OrdinalIgnoreCase);
            foreach (var m in _definition.Modules)
            {
                var rows = new List<Dictionary<string, string>>();
                var table = _tables[m.Key];
                foreach (DataRow row in table.Rows)
                {
                    if (row.RowState == DataRowState.Deleted)
                    {
                        continue;
                    }
                    var item = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (DataColumn c in table.Columns)
                    {
                        item[c.ColumnName] = row[c]?.ToString() ?? "";
                    }
                    rows.Add(item);
                }
                // Empty tables are written as empty arrays, so every module key appears in the
                // file.
                payload[m.Key] = rows;
            }
            File.WriteAllText(_dataPath, JsonSerializer.Serialize(payload, _jsonOptions));
        }
        catch (Exception ex)
        {
            // Failures are only logged to the in-memory list; no message box appears.
            AddAudit("Kaydetme hatasi: " + ex.Message);
        }
    }

    /// <summary>
    /// Saves first so the copy matches the tables. Then it copies the data file to a timestamped
    /// file in the backups folder, overwriting a backup made in the same second.
    /// </summary>
    private void BackupData()
    {
        if (!EnsureLicensedForAction("Yedekleme")) return;
        SaveData();
        Directory.CreateDirectory(_backupRoot);
        var name = $"{_definition.AppName}_{DateTime.Now:yyyyMMdd_HHmmss}.json";
        var path = Path.Combine(_backupRoot, name);
        if (File.Exists(_dataPath))
        {
            File.Copy(_dataPath, path, true);
        }
        AddAudit("Yedek: " + name);
        MessageBox.Show("Yedek: " + path);
    }

    /// <summary>
    /// Writes the current module's table to a timestamped CSV file in a reports folder beside the
    /// executable, one file per export second. Deleted rows are skipped.
    /// </summary>
    private void ExportCurrentModuleCsv()
    {
        if (_currentModule == null || !EnsureLicensedForAction("Rapor")) return;
        var dir = Path.Combine(AppContext.BaseDirectory, "reports");
        Directory.CreateDirectory(dir);
        var name = $"{_definition.AppName}_{_currentModule.Key}_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
        var path = Path.Combine(dir, name);
        var table = _tables[_currentModule.Key];
        // Encoding.UTF8 writes a byte order mark. The header row uses field labels, while the data
        // rows hold the stored values in table column order.
        using var writer = new StreamWriter(path, false, Encoding.UTF8);
        // GetColumnHeader keeps _id under its raw name, while _created, _updated and the fields
        // get captions. Header cells are written without quoting.
        writer.WriteLine(string.Join(";", table.Columns.Cast<DataColumn>().Select(c => GetColumnHeader(_currentModule, c.ColumnName))));
        foreach (DataRow row in table.Rows)
        {
            if (row.RowState == DataRowState.Deleted)
            {
                continue;
            }
            // Values are joined with ";". A value holding ";", a quote or a line break is quoted
            // with its quotes doubled, so it stays in its own column and row.
            writer.WriteLine(string.Join(";", table.Columns.Cast<DataColumn>().Select(c => row[c]?.ToString() ?? "")
                .Select(v => v.IndexOfAny(new[] { ';', '"', '\r', '\n' }) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v)));
        }
        AddAudit("CSV rapor: " + name);
        // The full path is shown so the user can find the file; the log keeps only the file name.
        MessageBox.Show("Rapor: " + path);
    }

    /// <summary>
    /// Redraws one card per module on the dashboard panel, with its metric label and current row
    /// count. It is skipped until the dashboard has been built once.
    /// </summary>
    private void RefreshMetrics()
    {
        if (_metricPanel == null)
        {
            return;
        }
        _metricPanel.Children.Clear();
        foreach (var m in _definition.Modules)
        {
            var card = new Border
            {
                Width = 220,
                Background = new SolidColorBrush(Color.FromRgb(17, 24, 39)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 12, 12)
            };
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = m.MetricLabel, Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)) });
            // Rows.Count read at redraw time, so the card reflects the last save or delete that
            // called this method.
            sp.Children.Add(new TextBlock { Text = _tables[m.Key].Rows.Count.ToString(), Foreground = _accent, FontSize = 30, FontWeight = FontWeights.Bold });
            card.Child = sp;
            _metricPanel.Children.Add(card);
        }
    }

    /// <summary>
    /// Reads a field as a string: trimmed text, the selected combo item, or the date in invariant
    /// yyyy-MM-dd. An unknown key, no selection or no date gives an empty string, which counts as
    /// missing for required fields.
    /// </summary>
    private string GetControlValue(string key)
    {
        if (!_formControls.TryGetValue(key, out var control))
        {
            return "";
        }
        return control switch
        {
            TextBox t => t.Text.Trim(),
            ComboBox c => c.SelectedItem?.ToString() ?? "",
            DatePicker d => d.SelectedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
            _ => ""
        };
    }

    /// <summary>
    /// Writes a string into the field's control according to the control type; unknown keys are
    /// ignored.
    /// </summary>
    private void SetControlValue(string key, string value)
    {
        if (!_formControls.TryGetValue(key, out var control))
        {
            return;
        }
        switch (control)
        {
            case TextBox t:
                t.Text = value;
                break;
            case ComboBox cb:
                // An empty value clears the selection, then selects the blank item if the first
                // item is one, which only optional selects have.
                if (string.IsNullOrEmpty(value))
                {
                    cb.SelectedIndex = -1;
                    if (cb.Items.Count > 0 && cb.Items[0] as string == "")
                    {
                        cb.SelectedIndex = 0;
                    }
                    break;
                }
                // Matching ignores case, and the combo's own item is selected, so the value open
                // selects Open. A value not among the options falls back to the first item, which
                // is blank for an optional select.
                var match = cb.Items.Cast<object>().Select(o => o.ToString()).FirstOrDefault(o => string.Equals(o, value, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    cb.SelectedItem = match;
                }
                else if (cb.Items.Count > 0)
                {
                    cb.SelectedIndex = 0;
                }
                break;
            case DatePicker d:
                // Parses with the current culture. Empty or unparsable text shows today, so a date
                // field always holds some date.
                d.SelectedDate = DateTime.TryParse(value, out var date) ? date : DateTime.Today;
                break;
        }
    }

    /// <summary>
    /// Maps the two timestamp columns to fixed captions and field keys to labels, matched
    /// case-insensitively. Anything else, such as _id, returns the key itself.
    /// </summary>
    private string GetColumnHeader(MelrerexModuleDefinition m, string key)
    {
        if (key == "_created")
        {
            return "Kayit Tarihi";
        }
        if (key == "_updated")
        {
            return "Son Guncelleme";
        }
        return m.Fields.FirstOrDefault(f => f.Key.Equals(key, StringComparison.OrdinalIgnoreCase))?.Label ?? key;
    }

    /// <summary>
    /// Prepends a timestamped line and trims from the end down to 300 entries, so the 301st entry
    /// pushes out the oldest one.
    /// </summary>
    private void AddAudit(string msg)
    {
        _auditRows.Insert(0, $"{DateTime.Now:dd.MM.yyyy HH:mm:ss} | {msg}");
        while (_auditRows.Count > 300)
        {
            _auditRows.RemoveAt(_auditRows.Count - 1);
        }
    }

    /// <summary>
    /// Accepts anything BrushConverter understands, such as a color name or a hex string. If the
    /// conversion fails, it returns a fixed fallback brush instead of throwing.
    /// </summary>
    private static Brush ParseBrush(string v)
    {
        try
        {
            return (Brush)new BrushConverter().ConvertFromString(v)!;
        }
        catch
        {
            return new SolidColorBrush(Color.FromRgb(37, 99, 235));
        }
    }
}
