/*
 * Pairs a level assignment mode with the import level name it uses.
 */
using Brimeto.Valnotec.SolreLioToRevit.Domain;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs;

internal readonly record struct ImportLevelSettings(LevelAssignmentMode Mode, string ImportLevelName);
