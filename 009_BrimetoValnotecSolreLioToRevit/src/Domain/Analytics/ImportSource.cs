/*
 * Where an imported file came from: local disk, Connect, or the 3D warehouse.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;

public enum ImportSource
{
  Local,
  TrimbleConnect,
  Warehouse3D,
}
