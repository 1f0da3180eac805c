/*
 * Two records describe bars in a section. A reference identifies one side row of a stirrup entity
 * by its GUID string, and a source also carries the bar's mark, diameter and count. Both report
 * invalid data by throwing ArgumentException from Validate.
 */
namespace GalbeTor.Core.Persistence;

public sealed record SectionBarReference(string StirrupEntityId, string Row)
{
    public void Validate()
    {
        if (!Guid.TryParse(StirrupEntityId, out _)) throw new ArgumentException("バー参照の四肢フレームIDが不正です。");
        ValidateRow(Row);
    }
    internal static void ValidateRow(string row)
    {
        // Row names are matched exactly, including case, so "top" is rejected.
        if (row is not ("Top" or "Bottom" or "Left" or "Right")) throw new ArgumentException("バー参照の位置が不正です。");
    }
}

public sealed record SectionBarSource(string EntityId, string Mark, double DiameterMm, int Quantity, string Row)
{
    public void Validate()
    {
        if (!Guid.TryParse(EntityId, out _) || string.IsNullOrWhiteSpace(Mark) || Mark.Length > 100)
            throw new ArgumentException("元帳バーの識別が不正です。");
        if (!double.IsFinite(DiameterMm) || DiameterMm <= 0 || DiameterMm > 100 || Quantity is <= 0 or > 200)
            throw new ArgumentException("元帳バーの径または数量が不正です。");
        SectionBarReference.ValidateRow(Row);
    }
}
