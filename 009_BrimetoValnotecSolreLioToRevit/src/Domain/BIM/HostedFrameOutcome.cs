namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;
/// <summary>Outcome names for a hosted product's placement check.</summary>
public static class HostedFrameOutcome
{
    public const string Ok = "ok";
    public const string Unaligned = "unaligned";
    public const string Unchecked = "unchecked";
    /// <summary>The outcome a pair of hand and facing flips produces.</summary>
    public static string AfterFlips(bool flippedHand, bool flippedFacing)
        => (flippedHand, flippedFacing) switch { (false, false) => Ok, (true, false) => "flipped-hand", (false, true) => "flipped-facing", _ => "flipped-hand+facing" };
}
