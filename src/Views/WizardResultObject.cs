using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace MelviTro.Views;

// Výsledek průvodce exportem: cílový soubor, podlaží k exportu a typy stěn k odstranění.
public class WizardResultObject
{
    public string FilePath { get; set; } = "";
    public IList<Level> Levels { get; set; } = new List<Level>();
    public IList<WallType> WallTypesToDelete { get; set; } = new List<WallType>();
}
