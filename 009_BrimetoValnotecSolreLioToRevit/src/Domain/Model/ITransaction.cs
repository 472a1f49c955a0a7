/*
 * Disposable transaction that is started, then committed or rolled back.
 */
using System;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

public interface ITransaction : IDisposable
{
  void Start();

  void Commit();

  void Rollback();
}
