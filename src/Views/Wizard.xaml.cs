using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;

namespace MelviTro.Views;

// Průvodce exportem: podlaží k exportu a typy stěn k zachování.
public partial class Wizard : Window
{
    public Wizard(Phase phase, IList<LevelInfo> levels, IList<WallTypeInfo> wallTypes)
    {
        PhaseName = phase.Name;
        Levels = levels;
        WallTypes = wallTypes;
        InitializeComponent();
        DataContext = this;
    }

    public string PhaseName { get; }
    public IList<LevelInfo> Levels { get; }
    public IList<WallTypeInfo> WallTypes { get; }

    private void OnOk(object sender, RoutedEventArgs e) => DialogResult = true;

    // Zaškrtnutá podlaží k exportu a nezaškrtnuté typy stěn k odstranění, dohledané v dokumentu.
    public WizardResultObject GetResult(Document document) => new()
    {
        Levels = Levels.Where(l => l.IsSelected).Select(l => (Level)document.GetElement(l.Id)!).ToList(),
        WallTypesToDelete = WallTypes.Where(w => !w.IsSelected).Select(w => (WallType)document.GetElement(w.ElementId)!).ToList(),
    };
}
