/*
 * Callback shape for loading one element, reporting its outcome through a by-reference Status.
 */
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Application;

internal delegate void ElementLoadAction(ref Status status);
