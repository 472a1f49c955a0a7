/*
 * Extension that formats a double through UiFormat.Number with the pattern 0.#########, which
 * keeps up to nine decimals and drops trailing zeros.
 */
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials;

internal static class NumericDisplay
{
    private const string PlainDecimal = "0.#########";

    public static string ToPlainString(this double value) =>
        UiFormat.Number(value, PlainDecimal);
}
