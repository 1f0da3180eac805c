namespace GalbeTor.Domain.Reports;

/// <summary>Views of a column formwork sheet: both views together, or the elevation and the section apart.</summary>
public static class ColumnFormworkViewKind
{
    public const string Single = "Both", Elevation = "Elevation", Section = "Section";
}

/// <summary>Steel grades of NBR 7480.</summary>
public static class RebarSteelGrades
{
    public const string CA25 = "CA25", CA50 = "CA50", CA60 = "CA60";
}

/// <summary>Portuguese (Brazil) texts of column formwork and construction rebar.</summary>
public static class PtBr
{
    public const string Empty = "", Barras = " barras Ø", Comprimento2 = " comprimento ",
        AcoNoLancamentoConstrutivoDeveSerCA = "O aço no lançamento construtivo deve ser CA",
        IdentificadorInvalido = "Identificador inválido",
        LancamentoDeConstrucaoEspacamentoQuantidadeDesperd = "Lançamento de construção: espaçamento, quantidade ou desperdício inválido",
        QuantidadeDeVaosCalculadaParaLancamentoConst = "Quantidade de vãos calculada para o lançamento construtivo inválida",
        TextoDeDetalhamentoInvalido = "Texto de detalhamento inválido",
        UmTextoDoDetalhamentoContemCaractere = "Um texto do detalhamento contém caractere inválido",
        UmTextoDoLancamentoDeConstrucaoExcede = "Um texto do lançamento de construção excede o limite";
}
