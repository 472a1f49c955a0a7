using System.Windows.Input;
using System.Windows.Media;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.Info;

/// <summary>
/// One entry on the Info window's Products page. The whole card is a button, and the
/// words on it are the address.
/// </summary>
public sealed class TrimbleProduct
{
    /// <summary>
    /// Stable name for this product, snake_case, never localised and never changed. The XAML reads
    /// it to build the card's automation id, <c>info-products-link-&lt;key-with-dashes&gt;</c>.
    /// </summary>
    public required string Key { get; init; }

    /// <summary>The brand name as its maker writes it. Not translated.</summary>
    public required string Name { get; init; }

    /// <summary>What the product is for, in one sentence.</summary>
    public required string Description { get; init; }

    /// <summary>Where the card goes when it is clicked.</summary>
    public required string Url { get; init; }

    /// <summary>1 to 6. Kept for the analytics event, which reports it.</summary>
    public int Position { get; init; }

    /// <summary>The product's own logo. Null where there is none to use.</summary>
    public ImageSource? Logo { get; init; }

    /// <summary>True when the card draws the ValnoTec mark.</summary>
    public bool UsesValnoTecMark { get; init; }

    /// <summary>True when the card has a logo of its own to draw.</summary>
    public bool HasLogo => Logo != null;

    /// <summary>
    /// This card's automation id, <c>info-products-link-&lt;key-with-dashes&gt;</c>.
    /// </summary>
    public string AutomationId => $"info-products-link-{Key.Replace('_', '-')}";

    /// <summary>
    /// The accessible name of the card's link: the localised "learn more" text and the product name.
    /// </summary>
    public string LearnMoreAccessibleName => $"{(global::Brimeto.Valnotec.SolreLioToRevit.Domain.Localization.UiStrings.InfoProductLearnMore)} - {Name}";

    /// <summary>
    /// Assigned after construction; a card whose command was never set will fail on click, so
    /// whoever builds the list must set it for every product.
    /// </summary>
    public ICommand OpenCommand { get; set; } = null!;
}
