/*
 * Where an element's level was found, from category attribute to import work plane, or none.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Services;

internal enum LevelSource
{
  None,
  CategoryAttribute,
  FamilyInstanceLevel,
  ElementLevelId,
  Host,
  ImportScheduleLevel,
  NameParameter,
  ImportWorkPlane,
}
