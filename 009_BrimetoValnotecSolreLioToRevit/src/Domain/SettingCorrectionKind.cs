/*
 * Why a setting was corrected: out of range, unknown value, or unreadable file.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain;

public enum SettingCorrectionKind
{
  OutOfRange,
  UnknownValue,
  FileUnreadable,
}
