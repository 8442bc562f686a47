// Does Revit's part and no more: reads MelviTro.addin, loads the assembly it names, creates the command
// named by the first argument, opens a stand-in document for the .rvt path in the second argument (empty
// for an unsaved model) and calls IExternalCommand.Execute as Revit does.
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: RevitHost COMMAND [model.rvt]");
    return 2;
}

var manifest = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "MelviTro.addin"));
var addIn = manifest.Descendants("AddIn").First(a => ((string)a.Element("FullClassName")!).EndsWith("." + args[0]));
var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, (string)addIn.Element("Assembly")!));
var command = (IExternalCommand)Activator.CreateInstance(assembly.GetType((string)addIn.Element("FullClassName")!, true)!)!;
var message = "";
try
{
    Console.WriteLine(command.Execute(new ExternalCommandData(new Document(args.Length > 1 ? args[1] : "")), ref message, new ElementSet()));
    return 0;
}
catch (Exception ex)
{
    // Revit reports a command that throws as a failed external command.
    Console.WriteLine($"Failed: {ex.Message}");
    return 1;
}
