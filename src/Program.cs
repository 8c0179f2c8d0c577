/*
 * Builds a definition with two modules: one with record fields, and a summary module that draws
 * its own view. It then runs that definition in a DetailedMelrerexWindow on a WPF Application. The
 * summary view reads the "records" table through the window's public members and can reload or
 * save it.
 */
using System.Windows;
using System.Windows.Controls;

namespace TordeRel;

public static class Program
{
    /// <summary>
    /// WPF needs the thread that creates its windows to be single-threaded apartment, so Main must
    /// keep this attribute.
    /// </summary>
    [STAThread]
    public static void Main()
    {
        // AppName keeps its default: the window would let "MelrerexDashboard" skip the licence check.
        var definition = new MelrerexAppDefinition
        {
            Modules =
            [
                new MelrerexModuleDefinition
                {
                    Fields =
                    [
                        new MelrerexFieldDefinition { Required = true },
                        new MelrerexFieldDefinition { Key = "invoice", Label = "Belge No", Type = "autonumber" },
                        new MelrerexFieldDefinition { Key = "durum", Label = "Durum", Type = "select", Required = true, Options = ["Acik", "Beklemede", "Kapali"] },
                        new MelrerexFieldDefinition { Key = "kategori", Label = "Kategori", Type = "select", Options = ["Satis", "Destek", "Diger"] },
                        new MelrerexFieldDefinition { Key = "tarih", Label = "Tarih", Type = "date" },
                        new MelrerexFieldDefinition { Key = "not", Label = "Not" }
                    ]
                },
                new MelrerexModuleDefinition
                {
                    Key = "summary",
                    Title = "Ozet",
                    Subtitle = "Kayit ozeti",
                    WorkflowHint = "Kayit sayisi, yeniden yukleme ve kaydetme.",
                    CustomViewBuilder = BuildSummaryView
                }
            ]
        };
        // Run shows the window and blocks in the dispatcher loop until the application shuts down.
        new Application().Run(new DetailedMelrerexWindow(definition));
    }

    // A module's own view: it reads the records table and drives the window only through its
    // public host members.
    private static void BuildSummaryView(StackPanel panel, DetailedMelrerexWindow host)
    {
        var count = new TextBlock { Foreground = host.AccentBrush, FontSize = 30 };
        // A local function, so the first display and the reload handler share one way of
        // refreshing the count label.
        void ShowCount() => count.Text = $"{host.GetTable("records").Rows.Count} kayit";
        ShowCount();
        panel.Children.Add(count);
        host.AddStyledButton(panel, "Verileri Yeniden Yukle", (_, _) =>
        {
            // Load must come before ShowCount so the label counts the freshly loaded rows, not the
            // old ones.
            host.Load();
            ShowCount();
            host.Log("Ozet: veri yeniden yuklendi.");
            host.SetStatusText("Veri yeniden yuklendi");
        });
        host.AddStyledButton(panel, "Verileri Kaydet", (_, _) =>
        {
            host.Save();
            host.Log("Ozet: veri kaydedildi.");
            host.SetStatusText("Veri kaydedildi");
        });
    }
}
