// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
using Autodesk.AutoCAD.Colors;
using Color = Autodesk.AutoCAD.Colors.Color;

namespace Autodesk.AutoCAD.DatabaseServices;

public enum AnnotativeStates
{
    False,
    True,
}

/// <summary>The dimension settings a dimension style and a dimension both carry.</summary>
public sealed class DimStyleTableRecord : SymbolTableRecord
{
    public AnnotativeStates Annotative { get; set; } = AnnotativeStates.False;

    public bool Dimalt { get; set; }

    public double Dimasz { get; set; } = 2.5;

    public int Dimatfit { get; set; } = 3;

    public ObjectId Dimblk { get; set; }

    public ObjectId Dimblk1 { get; set; }

    public ObjectId Dimblk2 { get; set; }

    public Color Dimclrd { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);

    public Color Dimclre { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);

    public Color Dimclrt { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);

    public int Dimdec { get; set; } = 2;

    public double Dimexe { get; set; } = 1.25;

    public double Dimexo { get; set; } = 0.625;

    public double Dimgap { get; set; } = 0.625;

    public double Dimlfac { get; set; } = 1;

    public bool Dimlim { get; set; }

    public int Dimlunit { get; set; } = 2;

    public string Dimpost { get; set; } = string.Empty;

    public bool Dimsah { get; set; }

    public double Dimscale { get; set; } = 1;

    public bool Dimsd1 { get; set; }

    public bool Dimsd2 { get; set; }

    public bool Dimse1 { get; set; }

    public bool Dimse2 { get; set; }

    public int Dimtad { get; set; }

    public bool Dimtih { get; set; }

    public int Dimtmove { get; set; }

    public bool Dimtoh { get; set; }

    public bool Dimtol { get; set; }

    public double Dimtsz { get; set; }

    public ObjectId Dimtxsty { get; set; }

    public double Dimtxt { get; set; } = 2.5;

    public int Dimzin { get; set; }
}
