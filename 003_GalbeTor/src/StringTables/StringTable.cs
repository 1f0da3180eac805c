namespace StringTables;

/// <summary>
/// Hidden strings of the mesh source catalogue: each member returns its own name.
/// </summary>
internal static class StringTable
{
    internal static string GetString27() => nameof(GetString27);
    internal static string GetString31() => nameof(GetString31);
    internal static string GetString35() => nameof(GetString35);
    internal static string GetString37() => nameof(GetString37);
    internal static string GetString39() => nameof(GetString39);
    internal static string GetString40() => nameof(GetString40);
    internal static string GetString42() => nameof(GetString42);
    internal static string GetString43() => nameof(GetString43);
    internal static string GetString45() => nameof(GetString45);
    internal static string GetString50() => nameof(GetString50);
    internal static string GetString51() => nameof(GetString51);
    internal static string GetString54() => nameof(GetString54);
    internal static string GetString55() => nameof(GetString55);
    internal static string GetString56() => nameof(GetString56);
    internal static string GetString59() => nameof(GetString59);
    internal static string GetString60() => nameof(GetString60);
    internal static string GetString62() => nameof(GetString62);
    internal static string GetString64() => nameof(GetString64);
    internal static string GetString66() => nameof(GetString66);
    internal static string GetString68() => nameof(GetString68);
    internal static string GetString69() => nameof(GetString69);
    internal static string GetString71() => nameof(GetString71);
    internal static string GetString73() => nameof(GetString73);
    internal static string GetString94() => nameof(GetString94);
    internal static string GetString107() => nameof(GetString107);
    internal static string GetString108() => nameof(GetString108);
    internal static string GetString109() => nameof(GetString109);
    internal static string GetString110() => nameof(GetString110);
    internal static string GetString111() => nameof(GetString111);
    internal static string GetString112() => nameof(GetString112);
    internal static string GetString113() => nameof(GetString113);
    internal static string GetString114() => nameof(GetString114);
    internal static string GetString115() => nameof(GetString115);
    internal static string GetString116() => nameof(GetString116);
    internal static string GetString117() => nameof(GetString117);
    internal static string GetString118() => nameof(GetString118);
    internal static string GetString119() => nameof(GetString119);
    internal static string GetString120() => nameof(GetString120);
    internal static string GetString121() => nameof(GetString121);
    internal static string GetString122() => nameof(GetString122);
    internal static string GetString123() => nameof(GetString123);
    internal static string GetString124() => nameof(GetString124);
    internal static string GetString125() => nameof(GetString125);
    internal static string GetString126() => nameof(GetString126);
    internal static string GetString127() => nameof(GetString127);
    internal static string GetString128() => nameof(GetString128);
    internal static string GetString129() => nameof(GetString129);
    internal static string GetString130() => nameof(GetString130);
    internal static string GetString131() => nameof(GetString131);
    internal static string GetString132() => nameof(GetString132);
    internal static string GetString133() => nameof(GetString133);
    internal static string GetString134() => nameof(GetString134);
    internal static string GetString135() => nameof(GetString135);
    internal static string GetString136() => nameof(GetString136);
    internal static string GetString137() => nameof(GetString137);
    internal static string GetString138() => nameof(GetString138);
    internal static string GetString139() => nameof(GetString139);
    internal static string GetString140() => nameof(GetString140);
    internal static string GetString141() => nameof(GetString141);
    internal static string GetString142() => nameof(GetString142);
    internal static string GetString143() => nameof(GetString143);
    internal static string GetString144() => nameof(GetString144);
    internal static string GetString145() => nameof(GetString145);
    internal static string GetString146() => nameof(GetString146);
    internal static string GetString147() => nameof(GetString147);
    internal static string GetString148() => nameof(GetString148);
    internal static string GetString149() => nameof(GetString149);
    internal static string GetString150() => nameof(GetString150);
    internal static string GetString151() => nameof(GetString151);
    internal static string GetString152() => nameof(GetString152);
    internal static string GetString153() => nameof(GetString153);
}
