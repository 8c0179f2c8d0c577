/*
 * Plain settable data classes describe an app, its modules and each module's fields, with Turkish
 * display defaults; an app owns a list of modules and each module owns a list of fields.
 */
namespace TordeRel;

public sealed class MelrerexAppDefinition
{
    public string AppName { get; set; } = "MelrerexApp";
    public string AppVersion { get; set; } = "2.6.0";
    public string Brand { get; set; } = "MELREREX";
    public string Title { get; set; } = "Melrerex Uygulama";
    public string Subtitle { get; set; } = "Operasyon, kayit, rapor ve lisans yonetimi";
    public string AccentColor { get; set; } = "#2563EB";
    public string DataFileName { get; set; } = "melrerex-app.json";
    /// <summary>
    /// Starts as an empty list, so a new app definition holds no modules until some are added.
    /// </summary>
    public List<MelrerexModuleDefinition> Modules { get; set; } = [];
}

public sealed class MelrerexModuleDefinition
{
    public string Key { get; set; } = "records";
    public string Title { get; set; } = "Kayitlar";
    public string Subtitle { get; set; } = "Kayit yonetimi";
    public string SingularName { get; set; } = "Kayit";
    public string MetricLabel { get; set; } = "Kayit";
    public string WorkflowHint { get; set; } = "Kayit ekleme, duzenleme, rapor ve log akisi.";
    public List<MelrerexFieldDefinition> Fields { get; set; } = [];
    /// <summary>
    /// Optional delegate that takes a StackPanel and the window; it stays null unless assigned.
    /// </summary>
    public Action<System.Windows.Controls.StackPanel, DetailedMelrerexWindow>? CustomViewBuilder { get; set; }
}

public sealed class MelrerexFieldDefinition
{
    public string Key { get; set; } = "name";
    public string Label { get; set; } = "Ad";
    /// <summary>
    /// Free-form string defaulting to text; nothing here limits which values it may hold.
    /// </summary>
    public string Type { get; set; } = "text";
    public bool Required { get; set; }
    /// <summary>
    /// Defaults to 190 and has no range check here.
    /// </summary>
    public int Width { get; set; } = 190;
    /// <summary>
    /// Starts empty; nothing here links these choices to Type.
    /// </summary>
    public List<string> Options { get; set; } = [];
}
