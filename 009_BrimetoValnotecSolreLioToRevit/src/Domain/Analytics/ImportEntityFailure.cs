/*
 * Record of one entity's failure during an import: its source, exception details and fingerprint,
 * pass number, recent log lines and throw site.
 */
using System.Collections.Generic;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;

public record ImportEntityFailure(
    string ImportId,
    ImportSource Source,
    HashedProjectId? TcProjectId,
    string EntityKind,
    string? IfcClass,
    string ExceptionType,
    string ErrorMessage,
    string ErrorFingerprint,
    string? EntityName,
    int Pass,
    bool IsFirstFailure,
    IReadOnlyList<string> RecentLog,
    string? ThrowSite
);
