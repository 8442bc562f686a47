/*
 * The window is its own DataContext, so its XAML bindings reach Levels. SelectedLevels filters on
 * IsSelected afresh at each read, and OK closes the dialog with a true result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace MelviTro.Views;

// Výběr podlaží k exportu.
public partial class LevelPicker : Window
{
    public LevelPicker(IList<LevelInfo> levels)
    {
        Levels = levels;
        InitializeComponent();
        DataContext = this;
    }

    public IList<LevelInfo> Levels { get; }
    public IList<LevelInfo> SelectedLevels => Levels.Where(l => l.IsSelected).ToList();

    private void OnOk(object sender, RoutedEventArgs e) => DialogResult = true;
}
