// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
using Autodesk.AutoCAD.Colors;
using Color = Autodesk.AutoCAD.Colors.Color;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

public enum LineWeight
{
    ByLineWeightDefault = -3,
    ByBlock = -2,
    ByLayer = -1,
    LineWeight000 = 0,
    LineWeight013 = 13,
    LineWeight025 = 25,
    LineWeight030 = 30,
    LineWeight035 = 35,
    LineWeight050 = 50,
}

/// <summary>
/// An object with graphics. It keeps the properties the code sets; its layer and linetype are kept
/// by name and looked up in its database's tables when their ids are asked for.
/// </summary>
public abstract class Entity : DBObject
{
    public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);

    /// <summary>256 is by layer, 0 by block, 1-255 an index colour.</summary>
    public int ColorIndex
    {
        get => Color.ColorMethod switch
        {
            ColorMethod.ByLayer => 256,
            ColorMethod.ByBlock => 0,
            _ => Color.ColorIndex,
        };
        set => Color = value switch
        {
            256 => Color.FromColorIndex(ColorMethod.ByLayer, 256),
            0 => Color.FromColorIndex(ColorMethod.ByBlock, 0),
            _ => Color.FromColorIndex(ColorMethod.ByAci, (short)value),
        };
    }

    public string Layer { get; set; } = "0";

    /// <summary>The database whose defaults an entity not yet added took: its layer and linetype ids resolve there.</summary>
    private Database? _defaults;

    public ObjectId LayerId
    {
        get => Lookup((Database ?? _defaults)?.LayerTableId, Layer);
        set => Layer = ((SymbolTableRecord)value.Target!).Name;
    }

    public string Linetype { get; set; } = "ByLayer";

    public ObjectId LinetypeId
    {
        get => Lookup((Database ?? _defaults)?.LinetypeTableId, Linetype);
        set => Linetype = ((SymbolTableRecord)value.Target!).Name;
    }

    public double LinetypeScale { get; set; } = 1;

    public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;

    public bool Visible { get; set; } = true;

    /// <summary>The box around the entity, in world coordinates.</summary>
    public virtual Extents3d GeometricExtents => default;

    public virtual void TransformBy(Matrix3d transform)
    {
    }

    /// <summary>Sets the current layer (of the entity's database, else "0") and the by-layer properties.</summary>
    public void SetDatabaseDefaults() => SetDatabaseDefaults(Database);

    /// <summary>Sets the current layer of the database (of none: "0") and the by-layer properties.</summary>
    public void SetDatabaseDefaults(Database database)
    {
        _defaults = database;
        Layer = database?.Clayer.Target is LayerTableRecord current ? current.Name : "0";
        Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        Linetype = "ByLayer";
        LineWeight = LineWeight.ByLayer;
        LinetypeScale = 1;
    }

    public void SetPropertiesFrom(Entity entity)
    {
        Color = entity.Color;
        Layer = entity.Layer;
        Linetype = entity.Linetype;
        LinetypeScale = entity.LinetypeScale;
        LineWeight = entity.LineWeight;
        Visible = entity.Visible;
    }

    /// <summary>Nothing is drawn here, so there is nothing to redraw.</summary>
    public void RecordGraphicsModified(bool setModifiedFlag)
    {
    }

    private static ObjectId Lookup(ObjectId? tableId, string name) =>
        tableId?.Target is SymbolTable table && table.Has(name) ? table[name] : ObjectId.Null;
}
