using System.Reflection;
using Autodesk.AutoCAD.Runtime;
using GalbeTor.Cad;
using Host = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Messages = Localization.Messages;

namespace GalbeTor.Tests.App;
using Database = Autodesk.AutoCAD.DatabaseServices.Database;

/// <summary>The start and the commands run in the host's one document manager and write to the console.</summary>
[CollectionDefinition(nameof(CommandsTests), DisableParallelization = true)]
public class CommandsCollection;

[Collection(nameof(CommandsTests))]
public class CommandsTests
{
    private static readonly (MethodInfo Method, string Name)[] Commands = [.. typeof(GalbeTorCommands)
        .GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
        .SelectMany(m => m.GetCustomAttributes<CommandMethodAttribute>().Select(a => (m, a.GlobalName)))];

    /// <summary>Licence activation and the two diagnostics run without the licence.</summary>
    private static readonly string[] Unguarded = ["GALBETOR_LICENSE", "GALBETOR_DOUBLECLICKSTATUS", "GALBETOR_GRIPCHECK"];

    [Fact]
    public void EveryCommandIsRegisteredUnderItsOwnGalbeTorName()
    {
        Assert.Equal(63, Commands.Length);
        Assert.Equal(63, Commands.Select(c => c.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count());
        Assert.All(Commands, c => Assert.True(c.Name.StartsWith("GALBETOR_") && c.Method.IsPublic && !c.Method.IsStatic
            && c.Method.GetParameters().Length == 0, c.Name));
        Assert.Contains(Commands, c => c.Name == "GALBETOR_DRAWINGFRAME");
    }

    [Fact]
    public void WithTheLicenceInForceTheStartAttachesNothingAndGuardedCommandsRefuseWithoutTouchingTheDrawing()
    {
        var output = new StringWriter();
        TextWriter console = Console.Out;
        var database = new Database();
        var document = Host.DocumentManager.Add(database, "start.dwg");
        int changes = 0;
        database.ObjectAppended += (_, _) => changes++;
        database.ObjectModified += (_, _) => changes++;
        database.ObjectErased += (_, _) => changes++;
        int Overrules() => Overrule.For<Overrule>(typeof(Autodesk.AutoCAD.DatabaseServices.BlockReference)).Count;
        int overrules = Overrules();
        // The start records a regulation error process-wide (no regulation profile validates yet);
        // it is put back for the other tests.
        string? regulationError = GalbeTor.Core.Detailing.RegulationRules.ConfigurationError;
        var plugin = new GalbeTorApplication();
        Console.SetOut(output);
        try
        {
            plugin.Initialize();
            for (int i = 0; i < 3; i++) Host.RaiseIdle();
            // Past the idle gate, without the licence the start only tries the ribbon, which is
            // absent here: nothing is attached and no overrule is turned on.
            Assert.Null(Autodesk.Windows.ComponentManager.Ribbon);
            Assert.Equal(overrules, Overrules());
            string[] guarded = [.. Commands.Select(c => c.Name).Except(Unguarded)];
            foreach (string name in guarded)
            {
                output.GetStringBuilder().Clear();
                document.SendStringToExecute(name + " ", true, false, false);
                Assert.True(output.ToString().StartsWith(Messages.bg()) && output.ToString().EndsWith(Messages.Kk()), name + ": " + output);
            }
            Assert.Equal(0, changes);
            output.GetStringBuilder().Clear();
            document.SendStringToExecute("GALBETOR_DOUBLECLICKSTATUS ", true, false, false);
            Assert.EndsWith("detached, 0 drawing(s), 0 pending", output.ToString());
        }
        finally
        {
            Console.SetOut(console);
            try { plugin.Terminate(); }
            finally
            {
                Host.DocumentManager.Close(document);
                GalbeTor.Core.Detailing.RegulationRules.MarkUnavailable(regulationError!);
            }
        }
    }
}
