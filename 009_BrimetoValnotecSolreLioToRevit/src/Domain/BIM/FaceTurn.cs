/*
 * Delegate that maps one list of faces to another list of faces.
 */
using System.Collections.Generic;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

public delegate List<Face> FaceTurn(List<Face> faces);
