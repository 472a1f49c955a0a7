namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.SelectObjects;

/// <summary>One value a group cascaded to its member rows.</summary>
public sealed record GroupFieldEdit(
    GroupEditField Field,
    RevitCategoryOption? Category,
    ShapeTypeOption? ShapeType);
