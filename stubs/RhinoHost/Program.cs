// The stand-in Rhino program: `RhinoHost [scene-file]` opens the scene, loads the obviVel plug-in and runs typed commands.
using System.Globalization;
using System.Reflection;
using Eto.Forms;
using Rhino;
using Rhino.ApplicationSettings;
using RhinoHost;

// As on Rhino's desktop, the user's Documents and settings folders exist (else .NET gives "" and files land in the working directory).
foreach (var folder in new[] { Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.ApplicationData })
    Environment.GetFolderPath(folder, Environment.SpecialFolderOption.Create);

var app = new Application();
AppearanceSettings.LanguageIdentifier = CultureInfo.CurrentUICulture.LCID;

var window = new HostWindow();
if (args.Length > 0) RhinoDoc.OpenFile(args[0]);
else RhinoDoc.Create(null);

var plugIn = PlugInLoader.Load(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "obviVel.Rhino.dll")));
RhinoApp.WriteLine("Commands: obviVel, SetActiveViewport <Top|Front|Right|Perspective>, DarkMode [On|Off], SafeFrame [On|Off], Open <scene-file>, Exit");

// Standard input is a second command line.
new Thread(() =>
{
    while (Console.ReadLine() is { } line)
        app.AsyncInvoke(() => window.Execute(line));
}) { IsBackground = true }.Start();

app.Run(window);
PlugInLoader.Shutdown(plugIn);
