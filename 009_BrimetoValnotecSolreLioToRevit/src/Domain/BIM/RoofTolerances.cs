namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM
{
/// <summary>Every tolerance, threshold and cap the analyst uses, in one record.</summary>
internal sealed record RoofTolerances
{
    /// <summary>The defaults.</summary>
    public static RoofTolerances Default { get; } = new RoofTolerances();

    /// <summary>
    /// Each field backs an init-only property, so a variant is made with a with expression on
    /// Default, which leaves the shared defaults unchanged.
    /// </summary>
    private readonly int minFaces;

    private readonly int maxFaces;

    private readonly double otherAreaRatio;

    private readonly double flatDegrees;

    private readonly double levelTolerance;

    private readonly double eaveSpread;

    private readonly double holeClearance;

    private readonly double minEaveLength;

    private readonly double collinearDegrees;

    private readonly double overlapRatio;

    private readonly double minInscribedWidth;

    private readonly double minPlaneShare;

    private readonly double minThickness;

    private readonly double maxThickness;

    private readonly double thicknessSpread;

    private readonly double thicknessSpreadRatio;

    private readonly double undersideLimit;

    private readonly double verifiedPlaneShare;

    private readonly double volumeRatio;

    private readonly int maxPitches;

    private readonly double surfaceThickness;

    private readonly double steepDegrees;

    private readonly double topMaxDegrees;

    /// <summary>
    /// The constructor never assigns the three flags, so they start false. A caller must opt in to
    /// openings, overlap pairing and inward-falling slopes.
    /// </summary>
    private readonly bool innerLoopsAsOpenings;

    private readonly bool pairByOverlap;

    private readonly bool slopesFallInward;

    private readonly int maxPieces;

    private readonly int maxAssemblyFaces;

    /// <summary>Initializes the defaults.</summary>
    public RoofTolerances()
    {
        // Face limits are counts. MinFaces is 4 and MaxFaces is 400 for a single shell, and
        // MaxAssemblyFaces at 1000 sits above MaxFaces for a whole assembly.
        minFaces = 4;
        maxFaces = 400;
        otherAreaRatio = 0.02;
        // FlatDegrees at 0.25 is tighter than CollinearDegrees at 0.5, and both are far below
        // SteepDegrees at 60 and TopMaxDegrees at 70. These keep their sense only while they stay
        // in that order.
        flatDegrees = 0.25;
        levelTolerance = 0.01;
        eaveSpread = 0.05;
        holeClearance = 0.05;
        minEaveLength = 0.5;
        collinearDegrees = 0.5;
        // The value sits just above one, so it allows a one percent margin instead of demanding an
        // exact match.
        overlapRatio = 1.01;
        minInscribedWidth = 1.97;
        minPlaneShare = 0.03;
        // MinThickness must stay below MaxThickness. With 0.0328 and 3.28, the maximum is a
        // hundred times the minimum.
        minThickness = 0.0328;
        maxThickness = 3.28;
        // The spread has an absolute part of 0.005 and a relative part of 0.03. For a thickness of
        // 0.5, the relative part alone comes to 0.015.
        thicknessSpread = 0.005;
        thicknessSpreadRatio = 0.03;
        undersideLimit = 0.164;
        // VerifiedPlaneShare at 0.01 is lower than MinPlaneShare at 0.03, so it is the looser of
        // the two shares.
        verifiedPlaneShare = 0.01;
        volumeRatio = 0.08;
        // The counts MaxPitches at 8 and MaxPieces at 64 are caps. Input above them is meant to be
        // judged against these limits.
        maxPitches = 8;
        surfaceThickness = 0.4921;
        steepDegrees = 60;
        topMaxDegrees = 70;
        maxPieces = 64;
        maxAssemblyFaces = 1000;
    }

    /// <summary>Gets the minimum face count.</summary>
    public int MinFaces
    {
        get => minFaces;

        init => minFaces = value;
    }

    /// <summary>Gets the maximum face count.</summary>
    public int MaxFaces
    {
        get => maxFaces;

        init => maxFaces = value;
    }

    /// <summary>Gets the other-area ratio.</summary>
    public double OtherAreaRatio
    {
        get => otherAreaRatio;

        init => otherAreaRatio = value;
    }

    /// <summary>Gets the flat-face limit, in degrees.</summary>
    public double FlatDegrees
    {
        get => flatDegrees;

        init => flatDegrees = value;
    }

    /// <summary>Gets the level tolerance.</summary>
    public double LevelTolerance
    {
        get => levelTolerance;

        init => levelTolerance = value;
    }

    /// <summary>Gets the eave spread.</summary>
    public double EaveSpread
    {
        get => eaveSpread;

        init => eaveSpread = value;
    }

    /// <summary>Gets the hole clearance.</summary>
    public double HoleClearance
    {
        get => holeClearance;

        init => holeClearance = value;
    }

    /// <summary>Gets the minimum eave length.</summary>
    public double MinEaveLength
    {
        get => minEaveLength;

        init => minEaveLength = value;
    }

    /// <summary>Gets the collinearity limit, in degrees.</summary>
    public double CollinearDegrees
    {
        get => collinearDegrees;

        init => collinearDegrees = value;
    }

    /// <summary>Gets the overlap ratio.</summary>
    public double OverlapRatio
    {
        get => overlapRatio;

        init => overlapRatio = value;
    }

    /// <summary>Gets the minimum inscribed width.</summary>
    public double MinInscribedWidth
    {
        get => minInscribedWidth;

        init => minInscribedWidth = value;
    }

    /// <summary>Gets the minimum plane share.</summary>
    public double MinPlaneShare
    {
        get => minPlaneShare;

        init => minPlaneShare = value;
    }

    /// <summary>Gets the minimum roof thickness.</summary>
    public double MinThickness
    {
        get => minThickness;

        init => minThickness = value;
    }

    /// <summary>Gets the maximum roof thickness.</summary>
    public double MaxThickness
    {
        get => maxThickness;

        init => maxThickness = value;
    }

    /// <summary>Gets the thickness spread.</summary>
    public double ThicknessSpread
    {
        get => thicknessSpread;

        init => thicknessSpread = value;
    }

    /// <summary>Gets the thickness spread as a ratio.</summary>
    public double ThicknessSpreadRatio
    {
        get => thicknessSpreadRatio;

        init => thicknessSpreadRatio = value;
    }

    /// <summary>Gets the underside limit.</summary>
    public double UndersideLimit
    {
        get => undersideLimit;

        init => undersideLimit = value;
    }

    /// <summary>Gets the verified plane share.</summary>
    public double VerifiedPlaneShare
    {
        get => verifiedPlaneShare;

        init => verifiedPlaneShare = value;
    }

    /// <summary>Gets the volume ratio.</summary>
    public double VolumeRatio
    {
        get => volumeRatio;

        init => volumeRatio = value;
    }

    /// <summary>Gets the maximum pitch count.</summary>
    public int MaxPitches
    {
        get => maxPitches;

        init => maxPitches = value;
    }

    /// <summary>Gets the surface thickness.</summary>
    public double SurfaceThickness
    {
        get => surfaceThickness;

        init => surfaceThickness = value;
    }

    /// <summary>Gets the slope steepness cap, in degrees.</summary>
    public double SteepDegrees
    {
        get => steepDegrees;

        init => steepDegrees = value;
    }

    /// <summary>Gets the cap on a roof's top, in degrees.</summary>
    public double TopMaxDegrees
    {
        get => topMaxDegrees;

        init => topMaxDegrees = value;
    }

    /// <summary>Gets whether inner loops are kept as openings.</summary>
    public bool InnerLoopsAsOpenings
    {
        get => innerLoopsAsOpenings;

        init => innerLoopsAsOpenings = value;
    }

    /// <summary>Gets whether to pair by overlap.</summary>
    public bool PairByOverlap
    {
        get => pairByOverlap;

        init => pairByOverlap = value;
    }

    /// <summary>Gets whether slopes may fall inward.</summary>
    public bool SlopesFallInward
    {
        get => slopesFallInward;

        init => slopesFallInward = value;
    }

    /// <summary>Gets the maximum piece count.</summary>
    public int MaxPieces
    {
        get => maxPieces;

        init => maxPieces = value;
    }

    /// <summary>Gets the maximum face count of an assembly.</summary>
    public int MaxAssemblyFaces
    {
        get => maxAssemblyFaces;

        init => maxAssemblyFaces = value;
    }
}
}
