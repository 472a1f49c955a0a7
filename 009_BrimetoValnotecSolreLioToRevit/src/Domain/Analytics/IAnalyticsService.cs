/*
 * Contract for recording usage analytics, one event per method, across sessions, login and logout,
 * imports and conversions, warehouse downloads, Connect publishing, settings, panel toggles, the
 * info window and update checks. Project ids are passed as HashedProjectId and may be null. Many
 * arguments are plain strings whose allowed values come from the constant classes in this
 * namespace, such as InfoSlideName or UpdateCheckTrigger.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;

public interface IAnalyticsService
{
  void TrackSessionStarted();

  void TrackLoginInitiated();

  /// <summary>
  /// Duration is given in milliseconds.
  /// </summary>
  void TrackLoginCompleted(long authDurationMs);

  void TrackLoginFailed(string errorCode);

  /// <summary>
  /// Records the source, the file size in bytes, an optional hashed project id, and summaries of
  /// the selection and the settings used.
  /// </summary>
  void TrackImportStarted(
    ImportSource source,
    long fileSizeBytes,
    HashedProjectId? tcProjectId,
    ImportSelectionSummary selection,
    ImportSettingsSnapshot settings);

  void TrackImportAbandoned(ImportSource source, string stage);

  void TrackImportEntityFailed(ImportEntityFailure failure);

  void TrackImportFinished(ImportFinished finished);

  void TrackConversionFailed(ImportSource source, string errorType);

  /// <summary>
  /// The duration is in milliseconds and both file sizes are in kilobytes.
  /// </summary>
  void TrackConversionCompleted(ImportSource source, long durationMs, long skpSizeKb, long trbSizeKb);

  void TrackWarehouseWindowOpened();

  /// <summary>
  /// The size is in kilobytes and is nullable, so an event can be sent without it.
  /// </summary>
  void TrackWarehouseDownloadFinished(string outcome, string interruptReason, string fileExtension, long? fileSizeKb);

  void TrackConnectOperationFailed(string operation, string exceptionType, string errorMessage, HashedProjectId? tcProjectId);

  void TrackPublishStarted(HashedProjectId? tcProjectId);

  /// <summary>
  /// Outcome is a free string; the size is nullable and in kilobytes.
  /// </summary>
  void TrackPublishFinished(string outcome, long durationMs, long? fileSizeKb, HashedProjectId? tcProjectId);

  void TrackMaterialsSwapped(int materialsSwappedCount, long durationMs);

  void TrackSettingsOpened();

  void TrackSettingChanged(string settingName, string newValue);

  void TrackVersionViewed();

  void TrackLogoutInitiated();

  void TrackConnectPanelToggled();

  void TrackValnoTecPanelToggled();

  void TrackInfoWindowOpened(string entryPoint, string initialSlide, string updateStatus);

  void TrackInfoSlideViewed(string slideName, int slideIndex, string navigationMethod);

  /// <summary>
  /// Time open is counted in whole seconds, unlike the millisecond durations of other events.
  /// </summary>
  void TrackInfoWindowClosed(string closeMethod, string lastSlide, int slidesViewedCount, int timeOpenSeconds);

  void TrackUpdateCheckCompleted(string checkTrigger, string updateStatus, string installedVersion, string latestVersion, string failureReason);

  void TrackUpdateDownloadClicked(string installedVersion, string latestVersion, string entryPoint);

  void TrackInfoLinkClicked(string linkName, string slideName);

  void TrackTrimbleProductClicked(string productName, int productPosition, string destinationUrl);
}
