// The start: it does AutoCAD's part and no more. The plug-in joins it as its parts come into the build.
Console.WriteLine("GalbeTor host: the plug-in is not in the build yet.");
