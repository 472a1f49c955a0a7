/*
 * Pairs a schema property descriptor with nullable typed slots: number, flag, RGB channels,
 * texture path, integer.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials
{
    public sealed record AppearancePropertyValue(SchemaPropertyDescriptor Descriptor, double? NumberValue = null, bool? BoolValue = null, byte? ColorR = null, byte? ColorG = null, byte? ColorB = null, string TextureImagePath = null, int? IntValue = null);
}
