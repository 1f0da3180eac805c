// The start: it does AutoCAD's part and no more. It opens one empty drawing, starts the plug-in,
// lets the host go idle a few times, sends each command named on the command line and answers
// their prompts from standard input, one answer a line (when the input is redirected), keeps its
// message loop running while a modeless dialog is open, then ends the plug-in.
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;

var document = Application.DocumentManager.Add(new Database(), "Drawing1.dwg");
var plugin = new GalbeTor.Cad.GalbeTorApplication();
plugin.Initialize();
if (Console.IsInputRedirected)
    for (string? line; (line = Console.In.ReadLine()) != null;) document.Editor.Answers.Enqueue(line);
for (int i = 0; i < 3; i++) Application.RaiseIdle();
foreach (string command in args)
{
    document.SendStringToExecute(command + " ", true, false, false);
    Application.RaiseIdle();
}
Application.RunMessageLoop();
plugin.Terminate();
Console.WriteLine();
