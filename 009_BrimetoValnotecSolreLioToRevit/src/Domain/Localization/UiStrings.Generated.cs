/*
 * Provides the add-in's user-interface text through static members of UiStrings. Each member asks
 * one shared ResourceManager for the string whose key is the member's own name. Properties return
 * the looked-up text as it is. Methods with parameters pass that text as a composite format
 * template to Format, which fills it with their arguments using UiCulture.Format. Lookups read
 * UiCulture.Language on every access, and a key found in no resource set comes back as the key
 * name itself, never null. IsTranslationAvailable checks whether a culture has its own resource
 * set, and FieldName trims label text without using resources.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Localization
{
    /// <summary>
    /// The only state is the static Resources field. No member caches its result, so every property
    /// read or method call does a fresh resource lookup, and each access uses whatever
    /// UiCulture.Language holds at that moment.
    /// </summary>
    public static class UiStrings
    {
        /// <summary>
        /// Get() is called with no argument, so the key passed is the text
        /// TransactionEditAppearance. Renaming this property changes the key it reads. Until the
        /// resource entries are renamed to match, the UI shows the bare identifier instead of its
        /// text.
        /// </summary>
        public static string TransactionEditAppearance => Get();
        public static string AppearanceEditFailedTitle => Get();

        /// <summary>
        /// materialName becomes format argument 0, so a {0} in the template receives it. If no
        /// culture has the key AppearanceEditFailedInstruction, Get returns that key. The key has
        /// no placeholders, so the result is the key text and materialName is dropped.
        /// </summary>
        public static string AppearanceEditFailedInstruction(string materialName) => Format(Get(), materialName);

        public static string AppearanceEditUnsupportedSchema => Get();

        /// <summary>
        /// detail is argument 0. A null detail is wrapped into the params array as a single null
        /// element, and string.Format renders it as an empty string instead of throwing.
        /// </summary>
        public static string AppearanceEditUnexpectedError(string detail) => Format(Get(), detail);

        /// <summary>
        /// The AppearanceSection, AppearanceSchema, AppearanceProp and AppearanceEnum members below
        /// are plain lookups. Each needs a resource entry under exactly its member name. Their
        /// order in the class has no effect on lookup.
        /// </summary>
        public static string AppearanceSectionReflectivity => Get();
        public static string AppearanceSectionTransparency => Get();
        /// <summary>
        /// AppearanceSectionCutouts and AppearanceSectionCutout further down differ by one letter
        /// and are separate keys. GetString matches the full name with case sensitivity here, so an
        /// entry for one does not serve the other.
        /// </summary>
        public static string AppearanceSectionCutouts => Get();
        public static string AppearanceSectionBump => Get();
        public static string AppearanceSectionTint => Get();
        public static string AppearanceSectionSurface => Get();
        public static string AppearanceSectionTranslucency => Get();
        public static string AppearanceSectionEmissivity => Get();
        /// <summary>
        /// AppearanceSectionReliefPatternBump and AppearanceSectionReliefPattern are two
        /// independent keys. A translation added for one leaves the other falling back through
        /// parent cultures and finally to its own name.
        /// </summary>
        public static string AppearanceSectionReliefPatternBump => Get();
        public static string AppearanceSectionCutout => Get();
        public static string AppearanceSectionGlazing => Get();
        public static string AppearanceSectionWallPaint => Get();
        public static string AppearanceSectionHardwood => Get();
        public static string AppearanceSectionReliefPattern => Get();
        public static string AppearanceSectionMetal => Get();
        public static string AppearanceSectionPerforations => Get();
        public static string AppearanceSectionLayered => Get();
        public static string AppearanceSchemaGeneric => Get();
        public static string AppearanceSchemaOpaqueAdvanced => Get();
        public static string AppearanceSchemaMetalAdvanced => Get();
        public static string AppearanceSchemaGlazing => Get();
        public static string AppearanceSchemaWallPaint => Get();
        public static string AppearanceSchemaTransparentAdvanced => Get();
        public static string AppearanceSchemaHardwood => Get();
        public static string AppearanceSchemaMetal => Get();
        public static string AppearanceSchemaLayeredAdvanced => Get();
        /// <summary>
        /// AppearanceSchemaUnrecognized is looked up the same way as the named schemas above it.
        /// Nothing in this class picks it automatically when a schema has no matching member; the
        /// caller must read it explicitly.
        /// </summary>
        public static string AppearanceSchemaUnrecognized => Get();
        public static string AppearancePropColor => Get();
        public static string AppearancePropReflectance => Get();
        public static string AppearancePropRoughness => Get();
        public static string AppearancePropFinish => Get();
        public static string AppearancePropAmount => Get();
        public static string AppearancePropTintColor => Get();
        public static string AppearancePropDirect => Get();
        public static string AppearancePropOblique => Get();
        public static string AppearancePropImageFade => Get();
        public static string AppearancePropTranslucency => Get();
        public static string AppearancePropDepth => Get();
        public static string AppearancePropWeight => Get();
        public static string AppearancePropLuminance => Get();
        public static string AppearancePropFilterColor => Get();
        public static string AppearancePropGlazingSheetsOfGlass => Get();
        public static string AppearancePropApplication => Get();
        public static string AppearancePropIor => Get();
        public static string AppearancePropDistance => Get();
        public static string AppearancePropHardwoodUsedFor => Get();
        public static string AppearancePropHardwoodImperfections => Get();
        public static string AppearancePropMetalPatina => Get();
        public static string AppearancePropMetalPattern => Get();
        public static string AppearancePropScale => Get();
        public static string AppearancePropMetalPerforations => Get();
        public static string AppearancePropMetalPerforationsDiameterSize => Get();
        public static string AppearancePropMetalPerforationsCenterSpacing => Get();
        public static string AppearancePropLayeredBaseColor => Get();
        public static string AppearancePropLayeredClearcoatReflectance => Get();
        public static string AppearancePropLayeredFraction => Get();
        public static string AppearancePropLayeredAnisotropy => Get();
        public static string AppearancePropLayeredRotation => Get();
        /// <summary>
        /// The AppearanceEnum members return display text only and carry no numeric value. A new
        /// option needs both a new member here and a resource entry with the same name in each
        /// culture that translates it.
        /// </summary>
        public static string AppearanceEnumGlazingColorClear => Get();
        public static string AppearanceEnumGlazingColorGreen => Get();
        public static string AppearanceEnumGlazingColorGray => Get();
        public static string AppearanceEnumGlazingColorBlue => Get();
        public static string AppearanceEnumGlazingColorBluegreen => Get();
        public static string AppearanceEnumGlazingColorBronze => Get();
        public static string AppearanceEnumGlazingColorCustom => Get();
        public static string AppearanceEnumWallPaintFinishFlat => Get();
        public static string AppearanceEnumWallPaintFinishEggshell => Get();
        public static string AppearanceEnumWallPaintFinishPlatinum => Get();
        public static string AppearanceEnumWallPaintFinishPearl => Get();
        public static string AppearanceEnumWallPaintFinishSemigloss => Get();
        public static string AppearanceEnumWallPaintFinishGloss => Get();
        public static string AppearanceEnumWallPaintApplicationRoller => Get();
        public static string AppearanceEnumWallPaintApplicationBrush => Get();
        public static string AppearanceEnumWallPaintApplicationSpray => Get();
        public static string AppearanceEnumHardwoodFinishGloss => Get();
        public static string AppearanceEnumHardwoodFinishSemigloss => Get();
        public static string AppearanceEnumHardwoodFinishSatin => Get();
        public static string AppearanceEnumHardwoodFinishUnfinished => Get();
        public static string AppearanceEnumHardwoodUsedForFlooring => Get();
        public static string AppearanceEnumHardwoodUsedForFurniture => Get();
        public static string AppearanceEnumHardwoodImperfectionsNone => Get();
        public static string AppearanceEnumHardwoodImperfectionsAutomatic => Get();
        public static string AppearanceEnumHardwoodImperfectionsCustom => Get();
        public static string AppearanceEnumMetalFinishPolished => Get();
        public static string AppearanceEnumMetalFinishSemiPolished => Get();
        public static string AppearanceEnumMetalFinishSatin => Get();
        public static string AppearanceEnumMetalFinishBrushed => Get();
        public static string AppearanceEnumMetalPatternNone => Get();
        public static string AppearanceEnumMetalPatternKnurl => Get();
        public static string AppearanceEnumMetalPatternDiamondPlate => Get();
        public static string AppearanceEnumMetalPatternCheckerPlate => Get();
        public static string AppearanceEnumMetalPatternCustom => Get();
        public static string AppearanceEnumMetalPerforationsNone => Get();
        public static string AppearanceEnumMetalPerforationsCirclesStaggered => Get();
        public static string AppearanceEnumMetalPerforationsCirclesStraight => Get();
        public static string AppearanceEnumMetalPerforationsSquares => Get();
        public static string AppearanceEnumMetalPerforationsGrecian => Get();
        public static string AppearanceEnumMetalPerforationsCloverleaf => Get();
        public static string AppearanceEnumMetalPerforationsHexagon => Get();
        public static string AppearanceEnumMetalPerforationsCustom => Get();

        /// <summary>
        /// Like every property, AppName goes through Get. A missing entry in every culture,
        /// including the neutral resources, shows the literal text AppName.
        /// </summary>
        public static string AppName => Get();

        public static string CommonLoading => Get();
        public static string CommonOK => Get();
        public static string CommonCancel => Get();
        public static string CommonClose => Get();
        /// <summary>
        /// CommonListSeparator is resolved like any other entry, with parent-culture fallback. A
        /// culture without its own value receives the parent's or neutral value, and only a total
        /// miss yields the identifier text.
        /// </summary>
        public static string CommonListSeparator => Get();

        /// <summary>
        /// message is argument 0 and details is argument 1. The template decides where each index
        /// appears, so swapping the arguments at a call site swaps their places in the output.
        /// </summary>
        public static string CommonMessageWithDetails(string message, string details) => Format(Get(), message, details);

        /// <summary>
        /// Strips trailing colons (ASCII and full-width) and spaces from a UI field label.
        /// Rejects null.
        /// </summary>
        public static string FieldName(string label)
        {
            // A null label throws ArgumentNullException naming label before any trimming, so
            // TrimEnd is never reached with null.
            System.ArgumentNullException.ThrowIfNull(label);
            return label.TrimEnd(':', '：', ' ', '\u00A0', '\u202F');
        }

        /// <summary>
        /// The Connect, Warehouse and Transaction entries that follow are mixed in order but looked
        /// up independently, so grouping or reordering them changes nothing at runtime.
        /// </summary>
        public static string ConnectImportFailed => Get();
        public static string ConnectInitFailed => Get();
        public static string ConnectPublishFailed => Get();
        public static string ConnectHeader => Get();
        public static string ConnectSignInRequired => Get();
        public static string ConnectAddinDirectoryMissing => Get();
        /// <summary>
        /// status is argument 0. It is already a string, so UiCulture.Format cannot change how it
        /// renders. The provider only affects formattable values such as numbers.
        /// </summary>
        public static string ConnectNavigationFailed(string status) => Format(Get(), status);

        public static string ConnectHomeTooltip => Get();
        public static string ConnectPublishButton => Get();
        public static string ConnectCancelling => Get();
        public static string ConnectPublishFileNameRequired => Get();
        public static string ConnectPublishFileNameInvalid => Get();
        public static string ConnectPublishFileNameIllegalChars => Get();
        public static string ConnectImportTitle => Get();
        public static string ConnectImportAlreadyInProgress => Get();
        public static string ConnectDownloadFailed => Get();
        public static string WarehouseDownloadFailed => Get();

        /// <summary>
        /// This has the same shape as ConnectDownloadingFile below but reads a different key, so
        /// each culture can word the two messages differently.
        /// </summary>
        public static string WarehouseDownloadingFile(string fileName) => Format(Get(), fileName);

        public static string WarehouseMaterialImported(string materialName) => Format(Get(), materialName);
        public static string WarehouseMaterialImportFailed => Get();
        public static string WarehouseMaterialNeedsDocument => Get();
        public static string WarehousePlacePrompt => Get();
        public static string WarehousePlaceNoWorkPlane => Get();
        public static string TransactionImportWarehouseMaterial => Get();

        /// <summary>
        /// fileName fills argument 0. A template with no placeholder returns the same text for
        /// every file name.
        /// </summary>
        public static string ConnectDownloadingFile(string fileName) => Format(Get(), fileName);

        public static string ConnectPublishTitle => Get();
        public static string ConnectPublishNoProjectSelected => Get();
        public static string ConnectPublishSignInRequired => Get();
        public static string ConnectPublishAlreadyInProgress => Get();
        public static string ConnectPublishUnknownId => Get();

        /// <summary>
        /// fileName is {0}, fileId is {1} and versionId is {2}. A template that refers to {3} or
        /// higher throws FormatException, because only three values are supplied. A template that
        /// leaves out an index just omits that value.
        /// </summary>
        public static string ConnectPublishSuccessMessage(string fileName, string fileId, string versionId) => Format(Get(), fileName, fileId, versionId);

        public static string ConnectPublishRefreshFailedNote => Get();
        /// <summary>
        /// This member takes no argument and is returned raw, without Format, so any braces in its
        /// text reach the caller unchanged. A caller that needs a placeholder filled must format
        /// the text itself.
        /// </summary>
        public static string ConnectPublishFailedWithReason => Get();
        public static string ConnectWebViewStartFailed => Get();

        /// <summary>
        /// installerUrl is inserted as argument 0 exactly as given. Escaping or turning it into a
        /// link is left to whatever displays the result.
        /// </summary>
        public static string ConnectWebViewRuntimeMissing(string installerUrl) => Format(Get(), installerUrl);

        public static string ConnectPublishFileNameDialogTitle => Get();
        public static string ConnectPublishFileNameInstructions => Get();
        public static string ConnectPublishFileNameLabel => Get();

        /// <summary>
        /// This exposes the same ResourceManager instance that Get uses, so code in this assembly
        /// can call GetResourceSet or GetString with another culture. Lookups made directly through
        /// it bypass the key-name fallback in Get and can return null.
        /// </summary>
        internal static System.Resources.ResourceManager ResourceManager => Resources;

        /// <summary>
        /// Answers whether text for culture exists in its own resource set. The check does not
        /// consider whether Get would find text through a parent culture.
        /// </summary>
        public static bool IsTranslationAvailable(System.Globalization.CultureInfo culture)
        {
            // A null culture throws here. Without this check, culture.Name below would fail with
            // NullReferenceException.
            System.ArgumentNullException.ThrowIfNull(culture);
            // Name is empty only for the invariant culture. Any culture whose two-letter language
            // is en, in any region such as en-GB or en-AU, is reported as available without a
            // resource-set lookup.
            if (culture.Name.Length == 0 || string.Equals(culture.TwoLetterISOLanguageName, "en", System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // createIfNotExists true lets the manager load the set if it is not cached yet, and
            // tryParents false limits the test to this exact culture. With only a de satellite
            // present, de returns true but de-CH returns false, because the lookup does not fall
            // back to de. Get does use parent fallback, so de-CH text can still appear translated
            // while this method reports false.
            return Resources.GetResourceSet(culture, true, false) != null;
        }

        /// <summary>
        /// Passing UiCulture.Format as the provider makes numeric and other formattable arguments
        /// follow that provider's formatting rules. string.Format throws FormatException for a
        /// malformed template, such as an unmatched brace, or for an index beyond the supplied
        /// arguments. The key-name fallback from Get has no braces, so a missing key never throws
        /// here; it returns the key with every argument dropped. Each int argument is boxed into
        /// the params array.
        /// </summary>
        internal static string Format(string template, params object[] args) => string.Format(UiCulture.Format, template, args);

        /// <summary>
        /// CallerMemberName makes the compiler pass the name of the calling property or method, so
        /// AppName looks up "AppName" and ImportFailed looks up "ImportFailed". GetString searches
        /// UiCulture.Language, then its parent cultures, then the neutral resources, and returns
        /// null only when all of them miss. The ?? then substitutes the key. Passing an explicit
        /// key overrides the caller's name. Overloads of one method would share a single key.
        /// </summary>
        private static string Get([System.Runtime.CompilerServices.CallerMemberName] string key = "") => Resources.GetString(key, UiCulture.Language) ?? key;

        /// <summary>
        /// The EntityInfo properties are plain lookups. EntityInfoNone, EntityInfoNotSet and
        /// EntityInfoNoType are distinct keys and do not fall back to one another.
        /// </summary>
        public static string EntityInfoHeader => Get();
        public static string EntityInfoNoSelection => Get();
        public static string EntityInfoMultipleObjects => Get();
        public static string EntityInfoCategory => Get();
        public static string EntityInfoFamily => Get();
        public static string EntityInfoType => Get();
        public static string EntityInfoLevel => Get();
        public static string EntityInfoPhase => Get();
        public static string EntityInfoBrowseFamilies => Get();
        public static string EntityInfoMultipleCategories => Get();
        public static string EntityInfoNotSet => Get();
        public static string EntityInfoNone => Get();
        public static string EntityInfoNoFamily => Get();
        public static string EntityInfoSystemFamilyLabel => Get();
        public static string EntityInfoNoType => Get();
        public static string EntityInfoUnknownType => Get();
        public static string EntityInfoNoLevel => Get();
        public static string EntityInfoBaseOffset => Get();
        public static string EntityInfoTopOffset => Get();
        public static string EntityInfoIfcClass => Get();
        public static string EntityInfoIsolateCategoryTooltip => Get();
        public static string EntityInfoHideCategoryTooltip => Get();
        public static string EntityInfoIsolateElementTooltip => Get();
        public static string EntityInfoHideElementTooltip => Get();
        public static string EntityInfoResetHideIsolateTooltip => Get();
        public static string EntityInfoInstanceAttributesHeader => Get();
        public static string EntityInfoTypeAttributesHeader => Get();

        /// <summary>
        /// category is {0} and count is {1}. count is an int rendered through UiCulture.Format, so
        /// its digits and sign follow that provider. No singular or plural wording is chosen by
        /// count here; one template serves 1 and 3 alike.
        /// </summary>
        public static string EntityInfoSelectionCount(string category, int count) => Format(Get(), category, count);
        /// <summary>
        /// This variant passes only count as {0} and no category. The category wording must live in
        /// the template itself.
        /// </summary>
        public static string EntityInfoSelectionCountMultiCategory(int count) => Format(Get(), count);
        /// <summary>
        /// label is {0} and count is {1}, the same order as EntityInfoSelectionCount. A template
        /// shared in spirit between them can keep its indices.
        /// </summary>
        public static string EntityInfoTypeHeaderSelected(string label, int count) => Format(Get(), label, count);
        public static string EntityInfoTypeHeaderSingle(string familyName) => Format(Get(), familyName);
        /// <summary>
        /// field is {0}, rejectedCount is {1} and totalCount is {2}. The two counts are formatted
        /// as passed; this method does not relate them to each other.
        /// </summary>
        public static string EntityInfoFieldRejectedPartial(string field, int rejectedCount, int totalCount) => Format(Get(), field, rejectedCount, totalCount);

        public static string TransactionEditEntityInfo => Get();
        public static string TransactionChangeFamilyType => Get();
        public static string TransactionChangeFamilyCategory => Get();
        public static string TransactionTemporaryHideIsolate => Get();
        public static string EntityEditFailedTitle => Get();
        public static string EntityEditFailedInstruction => Get();
        public static string EntityEditNotCommitted => Get();

        /// <summary>
        /// detail is argument 0 and is inserted as given, so any list of field names in it is
        /// joined before the call.
        /// </summary>
        public static string EntityEditFieldsRejected(string detail) => Format(Get(), detail);

        public static string ConverterLibrariesMissing => Get();
        public static string ConverterPluginsMissing => Get();
        public static string ConverterGenericFailure => Get();
        public static string ConverterWriteFailure => Get();

        /// <summary>
        /// detail is argument 0. Because it is a string, the provider does not alter it.
        /// </summary>
        public static string PreviewFailed(string detail) => Format(Get(), detail);

        public static string PreviewGeneratingModel => Get();
        public static string PreviewImportButton => Get();

        /// <summary>
        /// fileName is {0}, reason is {1} and elapsed is {2}. All three are strings, so any
        /// localizing or time formatting of reason and elapsed happens before this call;
        /// UiCulture.Format leaves string arguments as they are.
        /// </summary>
        public static string ImportFailed(string fileName, string reason, string elapsed) => Format(Get(), fileName, reason, elapsed);

        /// <summary>
        /// Of the Reason members, only ReasonObjectsNotBuilt and ReasonCategoryNotAssigned take a
        /// value. The others are fixed lookups.
        /// </summary>
        public static string ReasonRevitDocumentLocked => Get();
        public static string ReasonRevitNameConflict => Get();
        public static string ReasonRevitOperationFailed => Get();
        public static string ReasonTrbParseFailed => Get();
        public static string ReasonTemplateMissing => Get();
        public static string ReasonTimeout => Get();
        public static string ReasonFileNotFound => Get();
        public static string ReasonGeneric => Get();

        /// <summary>
        /// names is argument 0. Joining several names into one string, and any separator used, is
        /// up to the caller.
        /// </summary>
        public static string ReasonObjectsNotBuilt(string names) => Format(Get(), names);

        /// <summary>
        /// count is {0} and names is {1}. This is the reverse of ObjectNamesAndMore, where names
        /// comes first, so their templates number placeholders differently.
        /// </summary>
        public static string IncompleteObjectsNotice(int count, string names) => Format(Get(), count, names);
        public static string IncompleteObjectsGenericNotice => Get();

        /// <summary>
        /// imported is {0}, total is {1} and incomplete is {2}. For ObjectCounts(8, 10, 2) the
        /// template receives 8, 10 and 2 in that order.
        /// </summary>
        public static string ObjectCounts(int imported, int total, int incomplete) => Format(Get(), imported, total, incomplete);
        /// <summary>
        /// The first three indices match ObjectCounts and missing is added as {3}. A template using
        /// {3} placed under the plain ObjectCounts key would throw FormatException, since that
        /// method supplies only three values.
        /// </summary>
        public static string ObjectCountsWithMissing(int imported, int total, int incomplete, int missing) => Format(Get(), imported, total, incomplete, missing);
        public static string LowMemoryNotice => Get();

        /// <summary>
        /// names is {0} and more is {1}, an int. For ObjectNamesAndMore("A, B", 4) the template
        /// receives "A, B" and 4.
        /// </summary>
        public static string ObjectNamesAndMore(string names, int more) => Format(Get(), names, more);

        public static string FacesLeftOutNotice => Get();
        public static string OpeningsFilledNotice => Get();
        public static string CurvedWallsStraightNotice => Get();

        /// <summary>
        /// count is {0} and categories is {1}. categories is a preformatted string, so the provider
        /// affects only count.
        /// </summary>
        public static string CategoryFallbackNotice(int count, string categories) => Format(Get(), count, categories);

        /// <summary>
        /// This and the following fallback notices each pass one int as {0}. The wording for a
        /// count of 1 and of many comes from the same template.
        /// </summary>
        public static string RoofFallbackNotice(int count) => Format(Get(), count);

        public static string CurtainWallFallbackNotice(int count) => Format(Get(), count);

        public static string CurtainWallDepthNotice(int count) => Format(Get(), count);

        public static string GeometryDiscardNotice(int count) => Format(Get(), count);

        public static string WallProfileSimplifiedNotice(int count) => Format(Get(), count);

        public static string SlantedWallFallbackNotice(int count) => Format(Get(), count);

        /// <summary>
        /// key is {0}, fileValue is {1} and appliedValue is {2}. All three are strings, so any
        /// number shown was converted to text before this call and the provider does not reformat
        /// it.
        /// </summary>
        public static string SettingOutOfRangeNotice(string key, string fileValue, string appliedValue) => Format(Get(), key, fileValue, appliedValue);

        /// <summary>
        /// key is {0} and appliedValue is {1}. There is no file value, unlike
        /// SettingOutOfRangeNotice, so the templates' indices are not interchangeable.
        /// </summary>
        public static string SettingUnknownValueNotice(string key, string appliedValue) => Format(Get(), key, appliedValue);
        public static string SettingsFileUnreadableNotice => Get();

        /// <summary>
        /// names is argument 0 and is inserted exactly as given.
        /// </summary>
        public static string ReasonCategoryNotAssigned(string names) => Format(Get(), names);

        public static string ImportDialogTitle => Get();
        public static string ImportNoActiveDocument => Get();
        public static string ImportSettingsResolutionFailed => Get();
        public static string ImportInitializing => Get();
        public static string ImportErrorDuringImport => Get();
        public static string ImportErrorTitle => Get();
        public static string ImportCompletedTitle => Get();

        /// <summary>
        /// fileName is {0} and elapsed is {1}. ImportCompletedWithWarnings below has the same
        /// argument order but its own key.
        /// </summary>
        public static string ImportSucceeded(string fileName, string elapsed) => Format(Get(), fileName, elapsed);

        public static string ImportCompletedWithWarningsTitle => Get();

        public static string ImportCompletedWithWarnings(string fileName, string elapsed) => Format(Get(), fileName, elapsed);

        public static string ImportFailedTitle => Get();
        public static string ImportCancelledTitle => Get();

        /// <summary>
        /// elapsed is the only argument, so it is {0} here although it is {1} in ImportSucceeded.
        /// </summary>
        public static string ImportCancelledMessage(string elapsed) => Format(Get(), elapsed);

        public static string ImportResultOpenLog => Get();

        /// <summary>
        /// count is {0}. ImportResultObjectsHeader below takes the same single int under a
        /// different key.
        /// </summary>
        public static string ImportResultSelectInRevit(int count) => Format(Get(), count);
        public static string ImportResultObjectsHeader(int count) => Format(Get(), count);
        public static string ImportSettingsNoCurtainWallTypes => Get();
        public static string ImportSettingsNoLevels => Get();
        public static string ImportSettingsTitle => Get();
        public static string ImportSettingsSubtitle => Get();
        public static string ImportSettingsSectionModel => Get();
        public static string ImportSettingsSectionLimits => Get();
        public static string ImportSettingsSectionWalls => Get();

        /// <summary>
        /// setting is argument 0 and is inserted as given.
        /// </summary>
        public static string ImportSettingsInfoName(string setting) => Format(Get(), setting);

        public static string ImportSettingsLevelHeader => Get();
        public static string ImportSettingsLevelTooltip => Get();
        public static string ImportSettingsLevelByElevation => Get();

        /// <summary>
        /// number is a string, not an int, so UiCulture.Format does not apply number formatting to
        /// it.
        /// </summary>
        public static string ImportSettingsLevelAlias(string number) => Format(Get(), number);

        public static string ImportSettingsNoLevelsNote => Get();
        public static string ImportSettingsLevelToleranceHeader => Get();

        /// <summary>
        /// defaultValue is {0}, min is {1} and max is {2}, all strings.
        /// ImportSettingsTextureLimitDescription uses the same order.
        /// </summary>
        public static string ImportSettingsLevelToleranceDescription(string defaultValue, string min, string max) => Format(Get(), defaultValue, min, max);

        public static string ImportSettingsCurtainWallHeader => Get();
        public static string ImportSettingsNoCurtainWallTypesDialogNote => Get();
        public static string ImportSettingsFloorFaceLimitHeader => Get();

        /// <summary>
        /// min is {0} and max is {1}. Here min sits at index 0, unlike
        /// ImportSettingsLevelToleranceDescription where it is {1}, so templates cannot be copied
        /// between these keys without renumbering.
        /// </summary>
        public static string ImportSettingsFloorFaceLimitDescription(string min, string max) => Format(Get(), min, max);

        public static string ImportSettingsMaxShapesHeader => Get();

        /// <summary>
        /// min is {0} and max is {1}, the same shape as ImportSettingsFloorFaceLimitDescription.
        /// </summary>
        public static string ImportSettingsMaxShapesDescription(string min, string max) => Format(Get(), min, max);

        public static string ImportSettingsSeparateLayersLabel => Get();
        public static string ImportSettingsSeparateLayersTooltip => Get();
        public static string ImportSettingsDefaultThicknessHeader => Get();

        /// <summary>
        /// example is argument 0 and is already text, so its decimal separator is whatever the
        /// caller produced.
        /// </summary>
        public static string ImportSettingsDefaultThicknessDescription(string example) => Format(Get(), example);

        public static string ImportSettingsTextureLimitHeader => Get();

        /// <summary>
        /// defaultValue, min and max map to {0}, {1} and {2} in that order.
        /// </summary>
        public static string ImportSettingsTextureLimitDescription(string defaultValue, string min, string max) => Format(Get(), defaultValue, min, max);

        public static string ImportSettingsCurtainWallNote => Get();
        public static string ImportSettingsEnterNumber => Get();
        public static string ImportSettingsEnterWholeNumber => Get();
        public static string ImportSettingsEnterPositiveWholeNumber => Get();

        /// <summary>
        /// min is {0} and max is {1}, both strings, so range bounds are shown exactly as the caller
        /// formatted them.
        /// </summary>
        public static string ImportSettingsEnterNumberInRange(string min, string max) => Format(Get(), min, max);

        public static string ImportSettingsEnterDefaultThickness => Get();

        /// <summary>
        /// example fills {0} and is passed through unchanged.
        /// </summary>
        public static string ImportSettingsEnterNumericValueExample(string example) => Format(Get(), example);

        public static string ImportSettingsEnterPositiveValue => Get();

        /// <summary>
        /// min is {0} and max is {1}. This matches the argument order of
        /// ImportSettingsEnterNumberInRange.
        /// </summary>
        public static string ImportSettingsEnterTextureLimit(string min, string max) => Format(Get(), min, max);

        public static string InfoWindowTitle => Get();
        public static string InfoTabAbout => Get();
        public static string InfoTabHowItWorks => Get();
        public static string InfoTabTips => Get();
        public static string InfoTabProducts => Get();
        public static string InfoTabsAccessibleName => Get();
        public static string InfoDotsAccessibleName => Get();
        public static string InfoPreviousAccessibleName => Get();
        public static string InfoNextAccessibleName => Get();

        /// <summary>
        /// current is {0} and total is {1}. For InfoCounter(2, 4) the template receives 2 and 4. No
        /// check ties current to total.
        /// </summary>
        public static string InfoCounter(int current, int total) => Format(Get(), current, total);

        /// <summary>
        /// year is an int. With a plain {0} it prints its digits with no group separators, since an
        /// int with no format string uses the general format.
        /// </summary>
        public static string InfoCopyright(int year) => Format(Get(), year);
        public static string InfoAboutEyebrow => Get();
        public static string InfoAboutTitle => Get();
        public static string InfoAboutBody => Get();
        public static string InfoAboutVersionLabel => Get();
        public static string InfoAboutBuildLabel => Get();
        public static string InfoAboutRevitLabel => Get();
        public static string InfoAboutLicenseLabel => Get();
        public static string InfoAboutLicenseActive => Get();
        public static string InfoAboutLicenseNotSignedIn => Get();
        public static string InfoLinkHelpCenter => Get();
        public static string InfoLinkLogFolder => Get();
        public static string InfoLinkContactSupport => Get();
        public static string InfoAboutLearnMore => Get();
        public static string InfoUpdateChecking => Get();
        public static string InfoUpdateCurrentTitle => Get();

        /// <summary>
        /// time is a preformatted string inserted as {0}. The provider has no effect on it.
        /// </summary>
        public static string InfoUpdateCurrentBody(string time) => Format(Get(), time);

        /// <summary>
        /// version is inserted as {0}, even though this member's name marks it as a title.
        /// </summary>
        public static string InfoUpdateAvailableTitle(string version) => Format(Get(), version);

        public static string InfoUpdateAvailableBody => Get();
        public static string InfoUpdateFailedTitle => Get();
        public static string InfoUpdateFailedBody => Get();
        public static string InfoUpdateCheckAgain => Get();
        public static string InfoUpdateDownload => Get();
        public static string InfoHowEyebrow => Get();
        public static string InfoHowTitle => Get();
        /// <summary>
        /// The InfoHowStep and InfoTip members are numbered only in their names. Each number is a
        /// separate key, and nothing here iterates over them.
        /// </summary>
        public static string InfoHowStep1Title => Get();
        public static string InfoHowStep1Body => Get();
        public static string InfoHowStep2Title => Get();
        public static string InfoHowStep2Body => Get();
        public static string InfoHowStep3Title => Get();
        public static string InfoHowStep3Body => Get();
        public static string InfoHowStep4Title => Get();
        public static string InfoHowStep4Body => Get();
        public static string InfoHowGeometryLabel => Get();
        public static string InfoHowBestFor => Get();
        /// <summary>
        /// The InfoGeo members are independent lookups. Their Can, Cant and Best suffixes are part
        /// of each key and are not combined by this class.
        /// </summary>
        public static string InfoGeoNativeScope => Get();
        public static string InfoGeoNativeCan1 => Get();
        public static string InfoGeoNativeCan2 => Get();
        public static string InfoGeoNativeCan3 => Get();
        public static string InfoGeoSolidBest => Get();
        public static string InfoGeoSolidCan1 => Get();
        public static string InfoGeoSwapOrReplaceFamily => Get();
        public static string InfoGeoPerTagSubcategories => Get();
        public static string InfoGeoSolidCant => Get();
        public static string InfoGeoMeshBest => Get();
        public static string InfoGeoMeshCan1 => Get();
        public static string InfoGeoMeshCan2 => Get();
        public static string InfoGeoMeshCant1 => Get();
        public static string InfoGeoMeshCant2 => Get();
        public static string InfoGeoMeshFamilyBest => Get();
        public static string InfoGeoMeshFamilyCan1 => Get();
        public static string InfoGeoMeshFamilyCan2 => Get();
        public static string InfoGeoMeshFamilyCant => Get();
        public static string InfoTipsEyebrow => Get();
        public static string InfoTipsTitle => Get();
        public static string InfoTipsIllustrationAccessibleName => Get();
        public static string InfoTip1Title => Get();
        public static string InfoTip1Body => Get();
        public static string InfoTip2Title => Get();
        public static string InfoTip2Body => Get();
        public static string InfoTip3Title => Get();
        public static string InfoTip3Body => Get();
        public static string InfoTip4Title => Get();
        public static string InfoTip4Body => Get();
        public static string InfoTip5Title => Get();
        public static string InfoTip5Body => Get();
        public static string InfoTip6Title => Get();
        public static string InfoTip6Body => Get();
        public static string InfoProductsEyebrow => Get();
        public static string InfoProductsTitle => Get();
        public static string InfoProductLearnMore => Get();
        public static string InfoProductRevitImporterDesc => Get();
        public static string InfoProductScanEssentialsDesc => Get();
        public static string InfoProductStabicadDesc => Get();
        public static string InfoProductSysQueDesc => Get();
        public static string InfoProductRealityCaptureDesc => Get();
        public static string InfoProductTeklaDesc => Get();

        /// <summary>
        /// logFolder is argument 0, inserted as given.
        /// </summary>
        public static string InfoOpenFailed(string logFolder) => Format(Get(), logFolder);

        public static string MaterialsApplyFailed => Get();
        public static string MaterialsManageFailed => Get();
        public static string MapMaterialsTitle => Get();
        public static string MapMaterialsStepLabel => Get();
        public static string MapMaterialsDescription => Get();

        /// <summary>
        /// materialName is argument 0.
        /// </summary>
        public static string MapMaterialsFocusDescription(string materialName) => Format(Get(), materialName);

        public static string MapMaterialsElementHeader => Get();
        public static string MapMaterialsValnoTecMaterialHeader => Get();
        public static string MapMaterialsRevitMaterialHeader => Get();
        public static string MapMaterialsParameterTypeHeader => Get();
        public static string MapMaterialsScopeInstance => Get();
        public static string MapMaterialsScopeType => Get();
        public static string MapMaterialsApply => Get();
        public static string MapMaterialsNoMaterial => Get();
        public static string MapMaterialsNoMaterialSlot => Get();

        /// <summary>
        /// layerNumber is printed as given, with no shift between zero-based and one-based
        /// counting. A call with 0 shows 0.
        /// </summary>
        public static string MapMaterialsLocationLayer(int layerNumber) => Format(Get(), layerNumber);

        public static string MapMaterialsLocationPart(int partNumber) => Format(Get(), partNumber);

        /// <summary>
        /// solidIndex is printed exactly as passed, so MapMaterialsLocationSolid(0) shows 0. Any
        /// conversion to a one-based number happens at the call site.
        /// </summary>
        public static string MapMaterialsLocationSolid(int solidIndex) => Format(Get(), solidIndex);

        public static string MapMaterialsLocationTypeParameter => Get();
        public static string MapMaterialsLocationNone => Get();
        public static string MapMaterialsSystemFamilyTooltip => Get();
        public static string MapMaterialsNativeParameterTooltip => Get();
        public static string MapMaterialsLoadFailed => Get();
        public static string MapMaterialsNoSelection => Get();
        public static string MapMaterialsNoSelectionTitle => Get();

        /// <summary>
        /// materialName is {0} and mappableMaterials is {1}. The second is one string, so any
        /// listing of several materials is joined before the call.
        /// </summary>
        public static string MapMaterialsNotMappable(string materialName, string mappableMaterials) => Format(Get(), materialName, mappableMaterials);

        public static string MapMaterialsNothingMappable => Get();
        public static string MapMaterialsFallbackMaterialName => Get();
        public static string MapMaterialsNotMappableTitle => Get();

        public static string MapMaterialsMeshNotMappableTitle => Get();

        public static string MapMaterialsMeshNotMappable => Get();

        /// <summary>
        /// count is {0}. A template that ignores it returns the same text for any count.
        /// </summary>
        public static string MapMaterialsMeshSkipped(int count) => Format(Get(), count);
        public static string MapMaterialsNoChanges => Get();
        public static string MapMaterialsApplied => Get();
        public static string MapMaterialsAppliedWithFamilies => Get();
        public static string MapMaterialsApplyFailed => Get();
        public static string MapMaterialsErrorTitle => Get();
        public static string MapMaterialsInfoTitle => Get();
        public static string MapMaterialsSuccessTitle => Get();
        public static string MapMaterialsCompletedWithErrorsTitle => Get();
        public static string MapMaterialsManageFailedTitle => Get();
        public static string TransactionMapMaterials => Get();
        public static string TransactionMapMaterialsRefresh => Get();
        public static string TransactionMapMaterialsSetInstanceValues => Get();
        public static string TransactionMapMaterialsFast => Get();
        public static string TransactionMapMaterialsSetParameterValues => Get();
        public static string TransactionMapMaterialsRestoreTransform => Get();
        public static string MaterialsHeader => Get();
        public static string MaterialsAppearance => Get();
        public static string MaterialsApplyChanges => Get();
        public static string MaterialsBasicThermalSection => Get();
        public static string MaterialsBrowseKeynoteTooltip => Get();
        public static string MaterialsClassLabel => Get();
        public static string MaterialsColorLabel => Get();
        public static string MaterialsColorTempCandlelight => Get();
        public static string MaterialsColorTempCoolWhite => Get();
        public static string MaterialsColorTempDaylight => Get();
        public static string MaterialsColorTempHalogen => Get();
        public static string MaterialsColorTempIncandescent => Get();
        public static string MaterialsColorTempLabel => Get();
        public static string MaterialsColorTempNeutralWhite => Get();
        public static string MaterialsCommentsLabel => Get();
        public static string MaterialsCompressibilityLabel => Get();
        public static string MaterialsConductivityLabel => Get();
        public static string MaterialsCopyNameTooltip => Get();
        public static string MaterialsCostLabel => Get();
        public static string MaterialsCustom => Get();
        public static string MaterialsCutPatternSection => Get();
        public static string MaterialsDeleteTooltip => Get();
        public static string MaterialsDensityLabel => Get();
        public static string MaterialsDescriptionLabel => Get();
        public static string MaterialsDescriptiveInformation => Get();
        public static string MaterialsEditTab => Get();
        public static string MaterialsEditTooltip => Get();
        public static string MaterialsEmissivityLabel => Get();
        public static string MaterialsFilterColorLabel => Get();
        public static string MaterialsGasViscosityLabel => Get();
        public static string MaterialsGenericSection => Get();
        public static string MaterialsGlossinessLabel => Get();
        public static string MaterialsGraphics => Get();
        public static string MaterialsHighlightsLabel => Get();
        public static string MaterialsHighlightsMetallic => Get();
        public static string MaterialsHighlightsNonMetallic => Get();
        public static string MaterialsIdentity => Get();
        public static string MaterialsImageFadeLabel => Get();
        public static string MaterialsImageLabel => Get();
        public static string MaterialsImageRowLabel => Get();
        public static string MaterialsUrlLabel => Get();
        public static string MaterialsAssetTypeLabel => Get();
        public static string MaterialsAssetSubclassLabel => Get();
        public static string MaterialsAssetSourceLabel => Get();
        public static string MaterialsAssetSourceUrlLabel => Get();
        public static string MaterialsInformationSection => Get();
        public static string MaterialsInUse => Get();
        public static string MaterialsKeynoteLabel => Get();
        public static string MaterialsKeynoteTooltip => Get();
        public static string MaterialsKeywordsLabel => Get();
        public static string MaterialsLuminanceCdM2 => Get();
        public static string MaterialsLuminanceLabel => Get();
        public static string MaterialsLuminanceLmFt2 => Get();
        public static string MaterialsLuminanceLmM2 => Get();
        public static string MaterialsManufacturerLabel => Get();
        public static string MaterialsMapTooltip => Get();
        public static string MaterialsMarkLabel => Get();
        public static string MaterialsBehaviorLabel => Get();
        public static string MaterialsMechanicalSection => Get();
        public static string MaterialsPoissonRatioLabel => Get();
        public static string MaterialsShearModulusLabel => Get();
        public static string MaterialsStrengthSection => Get();
        public static string MaterialsTensileStrengthLabel => Get();
        public static string MaterialsThermallyTreatedLabel => Get();
        public static string MaterialsYieldStrengthLabel => Get();
        public static string MaterialsYoungModulusLabel => Get();
        public static string MaterialsAverageModulusLabel => Get();
        public static string MaterialsBendingLabel => Get();
        public static string MaterialsBendingReinforcementLabel => Get();
        public static string MaterialsCompressionParallelLabel => Get();
        public static string MaterialsCompressionPerpendicularLabel => Get();
        public static string MaterialsConcreteCompressionLabel => Get();
        public static string MaterialsConstructionLabel => Get();
        public static string MaterialsElectricalResistivityLabel => Get();
        public static string MaterialsHeatOfVaporizationLabel => Get();
        public static string MaterialsLightweightLabel => Get();
        public static string MaterialsLiquidViscosityLabel => Get();
        public static string MaterialsPermeabilityLabel => Get();
        public static string MaterialsPoissonRatioXLabel => Get();
        public static string MaterialsPoissonRatioYLabel => Get();
        public static string MaterialsPoissonRatioZLabel => Get();
        public static string MaterialsPorosityLabel => Get();
        public static string MaterialsReflectivityLabel => Get();
        public static string MaterialsShearModulusXLabel => Get();
        public static string MaterialsShearModulusYLabel => Get();
        public static string MaterialsShearModulusZLabel => Get();
        public static string MaterialsShearParallelLabel => Get();
        public static string MaterialsShearReinforcementLabel => Get();
        public static string MaterialsShearStrengthReductionLabel => Get();
        public static string MaterialsSpeciesLabel => Get();
        public static string MaterialsStrengthGradeLabel => Get();
        public static string MaterialsTensionParallelLabel => Get();
        public static string MaterialsTensionPerpendicularLabel => Get();
        public static string MaterialsThermalExpXLabel => Get();
        public static string MaterialsThermalExpYLabel => Get();
        public static string MaterialsThermalExpZLabel => Get();
        public static string MaterialsTransmitsLightLabel => Get();
        public static string MaterialsVaporPressureLabel => Get();
        public static string MaterialsYoungModulusXLabel => Get();
        public static string MaterialsYoungModulusYLabel => Get();
        public static string MaterialsYoungModulusZLabel => Get();
        public static string MaterialsModelLabel => Get();
        public static string MaterialsNameLabel => Get();
        public static string MaterialsNoCustomParams => Get();
        public static string MaterialsNoMaterials => Get();
        public static string MaterialsOpenMaterialManager => Get();
        public static string MaterialsPatternLabel => Get();
        public static string MaterialsPatternNone => Get();
        public static string MaterialsPhysical => Get();
        public static string MaterialsPickPatternTooltip => Get();
        public static string MaterialsProductInformation => Get();
        public static string MaterialsPropertiesSection => Get();
        public static string MaterialsRawPropertiesSection => Get();
        public static string MaterialsReadOnly => Get();
        public static string MaterialsRefractionAir => Get();
        public static string MaterialsRefractionCrystal => Get();
        public static string MaterialsRefractionDiamond => Get();
        public static string MaterialsRefractionGlass => Get();
        public static string MaterialsRefractionLabel => Get();
        public static string MaterialsRefractionWater => Get();
        public static string MaterialsRefreshTooltip => Get();
        public static string MaterialsResizeTooltip => Get();
        public static string MaterialsRevitAnnotation => Get();
        public static string MaterialsSchemaLabel => Get();
        public static string MaterialsSearchPlaceholder => Get();
        public static string MaterialsSelectTab => Get();
        public static string MaterialsSelfIlluminationSection => Get();
        public static string MaterialsShadingSection => Get();
        public static string MaterialsShininessLabel => Get();
        public static string MaterialsSmoothnessLabel => Get();
        public static string MaterialsSort => Get();
        public static string MaterialsSpecificHeatLabel => Get();
        public static string MaterialsSurfaceBackground => Get();
        public static string MaterialsSurfaceForeground => Get();
        public static string MaterialsSurfacePatternSection => Get();
        public static string MaterialsThermal => Get();
        public static string MaterialsThermalExpLabel => Get();
        public static string MaterialsThumbnailSize => Get();
        public static string MaterialsTogglePreviewTooltip => Get();
        public static string MaterialsToggleView => Get();
        public static string MaterialsTransparencyLabel => Get();
        public static string MaterialsUserDefinedSection => Get();
        public static string MaterialsUseRenderAppLabel => Get();
        public static string MaterialsNoMaterialSelected => Get();

        /// <summary>
        /// count is {0}, an int formatted through UiCulture.Format.
        /// </summary>
        public static string MaterialsMatchCount(int count) => Format(Get(), count);

        public static string MaterialsPhysicalClassBasic => Get();
        public static string MaterialsPhysicalClassGeneric => Get();
        public static string MaterialsPhysicalClassMetal => Get();
        public static string MaterialsPhysicalClassConcrete => Get();
        public static string MaterialsPhysicalClassWood => Get();
        public static string MaterialsPhysicalClassLiquid => Get();
        public static string MaterialsPhysicalClassGas => Get();
        public static string MaterialsPhysicalClassPlastic => Get();
        public static string MaterialsBehaviorIsotropic => Get();
        public static string MaterialsBehaviorOrthotropic => Get();
        public static string MaterialsBehaviorTransverseIsotropic => Get();
        public static string MaterialsThermalTypeSolid => Get();
        public static string MaterialsThermalTypeLiquid => Get();
        public static string MaterialsThermalTypeGas => Get();
        public static string MaterialsSurfaceForegroundPatternField => Get();
        public static string MaterialsSurfaceBackgroundPatternField => Get();
        public static string MaterialsCutForegroundPatternField => Get();
        public static string MaterialsCutBackgroundPatternField => Get();
        public static string MaterialsSurfaceForegroundPatternColorField => Get();
        public static string MaterialsSurfaceBackgroundPatternColorField => Get();
        public static string MaterialsCutForegroundPatternColorField => Get();
        public static string MaterialsCutBackgroundPatternColorField => Get();
        /// <summary>
        /// The MaterialClass keys are distinct from the MaterialsPhysicalClass keys above. For
        /// example, MaterialClassMetal and MaterialsPhysicalClassMetal can carry different text in
        /// the same culture.
        /// </summary>
        public static string MaterialClassCeramic => Get();
        public static string MaterialClassConcrete => Get();
        public static string MaterialClassFabric => Get();
        public static string MaterialClassFinish => Get();
        public static string MaterialClassFluid => Get();
        public static string MaterialClassGas => Get();
        public static string MaterialClassGlass => Get();
        public static string MaterialClassMasonry => Get();
        public static string MaterialClassMetal => Get();
        public static string MaterialClassMetallicPaint => Get();
        public static string MaterialClassMirror => Get();
        public static string MaterialClassMiscellaneous => Get();
        public static string MaterialClassOrganic => Get();
        public static string MaterialClassPlastic => Get();
        public static string MaterialClassStone => Get();
        public static string MaterialClassWallPaint => Get();
        public static string MaterialClassWood => Get();
        public static string ColorPickerAddCurrent => Get();
        public static string ColorPickerClearAll => Get();
        public static string ColorPickerNew => Get();
        public static string ColorPickerNewTooltip => Get();
        public static string ColorPickerOriginal => Get();
        public static string ColorPickerOriginalTooltip => Get();
        public static string ColorPickerPresets => Get();
        public static string ColorPickerPresetTooltip => Get();
        public static string ColorPickerTitle => Get();
        public static string KeynoteFilterLabel => Get();
        public static string KeynoteWindowTitle => Get();
        public static string FillPatternFilterLabel => Get();
        public static string FillPatternWindowTitle => Get();
        public static string FillPatternTargetDrafting => Get();
        public static string FillPatternTargetModel => Get();
        public static string TransactionEditMaterial => Get();
        public static string MaterialEditFailedTitle => Get();

        /// <summary>
        /// materialName is argument 0.
        /// </summary>
        public static string MaterialEditFailedInstruction(string materialName) => Format(Get(), materialName);

        public static string MaterialEditNotCommitted => Get();

        /// <summary>
        /// fieldList is argument 0 and is inserted as one string.
        /// </summary>
        public static string MaterialEditFieldsRejected(string fieldList) => Format(Get(), fieldList);

        public static string PanelExpand => Get();
        public static string PanelCollapse => Get();
        public static string PanelExpandAll => Get();
        public static string PanelCollapseAll => Get();
        public static string PanelManageTrays => Get();
        public static string PanelOpenInNewWindow => Get();
        public static string PanelMoreOptions => Get();
        public static string OutlinerHeader => Get();
        public static string OutlinerSearchPlaceholder => Get();
        public static string OutlinerNoFamiliesPlaced => Get();
        public static string OutlinerAdvancedFilter => Get();
        public static string OutlinerToggleVisibility => Get();
        public static string OutlinerDeleteSelected => Get();
        public static string OutlinerOperationFailed => Get();
        public static string OutlinerUnknownName => Get();
        public static string OutlinerGenericFamilyName => Get();
        public static string OutlinerValnoTecElementName => Get();
        public static string OutlinerNoPhase => Get();
        public static string OutlinerFilterByLevel => Get();
        public static string OutlinerFilterByCategory => Get();
        public static string OutlinerFilterBySource => Get();
        public static string OutlinerFilterByPhase => Get();
        public static string OutlinerHideCategory => Get();
        public static string OutlinerIsolateCategory => Get();
        public static string OutlinerRenameFamily => Get();
        public static string OutlinerRenameType => Get();
        public static string OutlinerErase => Get();
        public static string OutlinerHide => Get();
        public static string OutlinerIsolate => Get();
        public static string OutlinerUnhide => Get();
        public static string OutlinerResetIsolation => Get();
        public static string OutlinerEditFamilyType => Get();
        public static string OutlinerSaveOut => Get();
        public static string OutlinerReload => Get();
        public static string OutlinerReplaceThisInstance => Get();
        public static string OutlinerReplaceAllInstances => Get();
        public static string OutlinerSelectAllInstances => Get();
        public static string OutlinerFilterHeader => Get();
        public static string OutlinerFilterPreset => Get();
        public static string OutlinerFilterSave => Get();
        public static string OutlinerFilterSavePresetPrompt => Get();
        public static string OutlinerFilterSavePresetTitle => Get();
        public static string OutlinerFilterSavePresetDefaultName => Get();
        public static string OutlinerFilterClearAll => Get();
        public static string OutlinerFilterCategories => Get();
        public static string OutlinerFilterSources => Get();
        public static string OutlinerFilterLevels => Get();
        public static string OutlinerFilterPhases => Get();

        /// <summary>
        /// dimensions is argument 0 and is inserted as given.
        /// </summary>
        public static string OutlinerFilterNothingCheckedWarning(string dimensions) => Format(Get(), dimensions);

        public static string OutlinerRenameTitle => Get();
        public static string OutlinerRenameLevelTitle => Get();
        public static string OutlinerSaveFamilyTitle => Get();
        public static string OutlinerFamilyFileFilter => Get();

        /// <summary>
        /// name is {0}. OutlinerRenameTypePrompt and OutlinerRenameFamilyPrompt below have the same
        /// shape but their own keys.
        /// </summary>
        public static string OutlinerRenameLevelPrompt(string name) => Format(Get(), name);

        public static string OutlinerRenameTypePrompt(string name) => Format(Get(), name);

        public static string OutlinerRenameFamilyPrompt(string name) => Format(Get(), name);

        /// <summary>
        /// name is argument 0.
        /// </summary>
        public static string OutlinerRenameFailedDuplicate(string name) => Format(Get(), name);

        public static string OutlinerRenameFailedTitle => Get();
        public static string OutlinerRenameFamilyTitle => Get();
        public static string OutlinerRenameFamilySystemFamily => Get();
        public static string OutlinerConfirmEraseTitle => Get();

        /// <summary>
        /// count is {0}. For OutlinerConfirmEraseInstruction(1) and (5) the same template is used.
        /// </summary>
        public static string OutlinerConfirmEraseInstruction(int count) => Format(Get(), count);

        public static string OutlinerEditFamilyTitle => Get();
        public static string OutlinerEditFamilyNotFound => Get();
        public static string OutlinerTypePropertiesTitle => Get();

        /// <summary>
        /// familyName is argument 0.
        /// </summary>
        public static string OutlinerTypePropertiesMessage(string familyName) => Format(Get(), familyName);

        public static string OutlinerSaveOutTitle => Get();
        public static string OutlinerSaveOutLoadableOnly => Get();
        public static string OutlinerReloadFamilyTitle => Get();
        public static string OutlinerReloadFamilyLoadFailed => Get();

        /// <summary>
        /// loadedName is {0} and selectedName is {1}. Passing them in the other order swaps them in
        /// the message.
        /// </summary>
        public static string OutlinerReloadFamilyNameChanged(string loadedName, string selectedName) => Format(Get(), loadedName, selectedName);

        public static string OutlinerReplaceFamilyTitle => Get();
        public static string OutlinerReplaceFamilyLoadFailed => Get();
        public static string OutlinerReplaceFamilySameName => Get();
        public static string OutlinerReplaceFamilyNoTypes => Get();

        /// <summary>
        /// familyName is argument 0. OutlinerReplaceFamilyNoInstances has the same shape under
        /// another key.
        /// </summary>
        public static string OutlinerReplaceFamilyOriginalNotFound(string familyName) => Format(Get(), familyName);

        public static string OutlinerReplaceFamilyNoInstances(string familyName) => Format(Get(), familyName);

        /// <summary>
        /// count is {0}, oldName is {1} and newName is {2}. For (3, "A", "B") the template receives
        /// 3, "A" and "B".
        /// </summary>
        public static string OutlinerReplaceFamilySuccess(int count, string oldName, string newName) => Format(Get(), count, oldName, newName);

        /// <summary>
        /// familyName is {0} and collisions is {1}, a single string.
        /// OutlinerReplaceInstanceTypeNameCollision uses the same order.
        /// </summary>
        public static string OutlinerReplaceFamilyTypeNameCollision(string familyName, string collisions) => Format(Get(), familyName, collisions);

        public static string OutlinerReplaceInstanceTitle => Get();
        public static string OutlinerReplaceInstanceNotReplaceable => Get();
        public static string OutlinerReplaceInstanceLoadFailed => Get();
        public static string OutlinerReplaceInstanceNoTypes => Get();

        public static string OutlinerReplaceInstanceTypeNameCollision(string familyName, string collisions) => Format(Get(), familyName, collisions);

        public static string TransactionRenameType => Get();
        public static string TransactionRenameFamily => Get();
        public static string TransactionRenameLevel => Get();
        public static string TransactionEraseElements => Get();
        public static string TransactionHideElements => Get();
        public static string TransactionUnhideElements => Get();
        public static string TransactionIsolateElements => Get();
        public static string TransactionResetIsolation => Get();
        public static string TransactionLoadFamily => Get();

        /// <summary>
        /// newFamilyName is argument 0.
        /// </summary>
        public static string TransactionReplaceFamilyWith(string newFamilyName) => Format(Get(), newFamilyName);

        public static string TransactionReplaceFamilyInstance => Get();
        public static string TransactionDiscardReplacementFamily => Get();
        public static string SettingsPanelsHeader => Get();
        public static string SettingsPanelsDesc => Get();
        public static string SettingsDefaultTray => Get();
        public static string SettingsMoveUp => Get();
        public static string SettingsMoveDown => Get();
        public static string ManageTraysFailed => Get();
        public static string ProgressWindowTitle => Get();
        public static string ProgressImportingModel => Get();
        public static string ProgressNowProcessing => Get();

        /// <summary>
        /// objectCount is {0}. ProgressStatPlanes below takes one int the same way.
        /// </summary>
        public static string ProgressStatObjects(int objectCount) => Format(Get(), objectCount);

        public static string ProgressStatPlanes(int planeCount) => Format(Get(), planeCount);

        /// <summary>
        /// processed is {0} and total is {1}. For (40, 120) the template receives 40 and 120. No
        /// percentage is computed here.
        /// </summary>
        public static string ProgressEntitiesProgress(int processed, int total) => Format(Get(), processed, total);

        public static string ProgressImportCompleted => Get();
        public static string ProgressImportCompletedWithErrors => Get();
        public static string ProgressImportFailed => Get();
        public static string ProgressCancelling => Get();

        /// <summary>
        /// entityCount is argument 0.
        /// </summary>
        public static string ProgressInitializingEntities(int entityCount) => Format(Get(), entityCount);

        public static string ProgressUnnamedElement => Get();

        /// <summary>
        /// elementName is {0}, position is {1} and total is {2}. The Pass2 window and door variants
        /// below keep this order.
        /// </summary>
        public static string ProgressPass1Element(string elementName, int position, int total) => Format(Get(), elementName, position, total);

        public static string ProgressPass2Window(string windowName, int position, int total) => Format(Get(), windowName, position, total);

        public static string ProgressPass2Door(string doorName, int position, int total) => Format(Get(), doorName, position, total);

        public static string ProgressPass3WallOpenings => Get();

        /// <summary>
        /// first is {0}, last is {1} and total is {2}. For (11, 20, 57) the template receives them
        /// in that order, and no check ties them together.
        /// </summary>
        public static string ProgressPlacingRootComponents(int first, int last, int total) => Format(Get(), first, last, total);

        /// <summary>
        /// entityName is {0} and familyName is {1}. ProgressEntityInstanceFailed uses the same
        /// order.
        /// </summary>
        public static string ProgressProcessingEntity(string entityName, string familyName) => Format(Get(), entityName, familyName);

        public static string ProgressProcessingWindow(string windowName) => Format(Get(), windowName);

        public static string ProgressProcessingDoor(string doorName) => Format(Get(), doorName);

        /// <summary>
        /// familyName is {0} and shapeCount is {1}.
        /// </summary>
        public static string ProgressLoadingFamilyIntoProject(string familyName, int shapeCount) => Format(Get(), familyName, shapeCount);

        /// <summary>
        /// hostFamilyName sits at {1}, so shapeCount moves to {2`} here but is {1} in
        /// ProgressLoadingFamilyIntoProject. A template copied between the two keys needs
        /// renumbering.
        /// </summary>
        public static string ProgressLoadingFamilyIntoFamily(string familyName, string hostFamilyName, int shapeCount) => Format(Get(), familyName, hostFamilyName, shapeCount);

        public static string ProgressEntityFamilyFailed(string familyName) => Format(Get(), familyName);

        public static string ProgressEntityInstanceFailed(string entityName, string familyName) => Format(Get(), entityName, familyName);

        /// <summary>
        /// step is {0} and faceCount is {1}. The Segments, Arcs and SweptDisks variants below use
        /// the same positions with their own counts.
        /// </summary>
        public static string ProgressStepFaces(string step, int faceCount) => Format(Get(), step, faceCount);

        public static string ProgressStepSegments(string step, int segmentCount) => Format(Get(), step, segmentCount);

        public static string ProgressStepArcs(string step, int arcCount) => Format(Get(), step, arcCount);

        public static string ProgressStepSweptDisks(string step, int sweptDiskCount) => Format(Get(), step, sweptDiskCount);

        /// <summary>
        /// step is the only argument, {0}. The three step methods that follow have the same shape.
        /// </summary>
        public static string ProgressStepCreatingFreeformWindow(string step) => Format(Get(), step);

        public static string ProgressStepCreatingWallHostedWindow(string step) => Format(Get(), step);

        public static string ProgressStepCreatingFreeformDoor(string step) => Format(Get(), step);

        public static string ProgressStepCreatingWallHostedDoor(string step) => Format(Get(), step);

        public static string TransactionImportCreateFamilySymbol => Get();
        public static string TransactionImportPlaceFamilyInstance => Get();

        /// <summary>
        /// instanceCount is argument 0.
        /// </summary>
        public static string TransactionImportPlaceFamilyInstances(int instanceCount) => Format(Get(), instanceCount);

        public static string TransactionImportPlaceWallHostedWindow => Get();

        /// <summary>
        /// wallTypeName is argument 0. Each Create method below with a type or name parameter
        /// inserts it as {0}.
        /// </summary>
        public static string TransactionImportCreateWall(string wallTypeName) => Format(Get(), wallTypeName);

        public static string TransactionImportCutDoorOpening => Get();
        public static string TransactionImportCreateWallProfileSketch => Get();
        public static string TransactionImportAddHoleProfile => Get();

        public static string TransactionImportCreateFloor(string floorTypeName) => Format(Get(), floorTypeName);

        public static string TransactionImportAdjustLevel => Get();

        public static string TransactionImportCreateFloorType(string floorTypeName) => Format(Get(), floorTypeName);

        public static string TransactionImportCreateCeiling(string ceilingTypeName) => Format(Get(), ceilingTypeName);

        public static string TransactionImportCreateCeilingType(string ceilingTypeName) => Format(Get(), ceilingTypeName);

        public static string TransactionImportCreateRoof(string roofTypeName) => Format(Get(), roofTypeName);

        /// <summary>
        /// materialName is argument 0.
        /// </summary>
        public static string TransactionImportCreateCurtainWall(string materialName) => Format(Get(), materialName);

        /// <summary>
        /// entityName is argument 0.
        /// </summary>
        public static string TransactionImportCreateMesh(string entityName) => Format(Get(), entityName);
        public static string TransactionImportBindProductInformation => Get();
        public static string TransactionPublishSolreLioConversion => Get();
        public static string RibbonImportPanelTitle => Get();
        public static string RibbonManagePanelTitle => Get();
        public static string RibbonLocalButton => Get();
        public static string RibbonTrimbleConnectButton => Get();
        public static string RibbonValnoTecPanelButton => Get();
        public static string RibbonSettingsButton => Get();
        public static string RibbonInfoButton => Get();
        public static string RibbonLoginButton => Get();
        public static string RibbonLogoutButton => Get();
        public static string RibbonLocalTooltip => Get();
        public static string RibbonTrimbleConnectTooltip => Get();
        public static string RibbonValnoTecPanelTooltip => Get();
        public static string RibbonSettingsTooltip => Get();
        public static string RibbonInfoTooltip => Get();
        public static string RibbonLoginTooltip => Get();
        public static string PaneValnoTecPanelTitle => Get();
        public static string PaneLoadFailed => Get();
        public static string PaneVisibilityUpdateFailed => Get();
        public static string LoginNoLicense => Get();
        public static string LoginNetworkError => Get();
        public static string LoginFailedGeneric => Get();
        public static string LoginSuccessTitle => Get();
        public static string LoginSuccess => Get();
        public static string LoginLicenseRequiredTitle => Get();
        public static string LoginConnectionProblemTitle => Get();
        public static string LoginFailedTitle => Get();
        public static string LoginLogoutSuccessTitle => Get();
        public static string LoginLogoutSuccess => Get();
        public static string LoginLogoutFailedTitle => Get();
        public static string LoginLogoutFailed => Get();
        public static string LoginAuthErrorTitle => Get();
        public static string LoginAuthError => Get();
        public static string FileFilterValnoTecAndSolreLio => Get();
        public static string CommandNotSignedInTitle => Get();
        public static string CommandSignInBeforeValnoTecPanel => Get();
        public static string CommandTrimbleConnectVisibilityFailed => Get();
        public static string CommandImportSettingsTitle => Get();
        public static string CommandOpenProjectForSettings => Get();

        /// <summary>
        /// fileName is argument 0, inserted as given.
        /// </summary>
        public static string SelectObjectsDialogTitle(string fileName) => Format(Get(), fileName);

        public static string SelectObjectsHeader => Get();
        public static string SelectObjectsSubheader => Get();
        public static string SelectObjectsSelectByLabel => Get();
        public static string SelectObjectsGroupByTags => Get();
        public static string SelectObjectsGroupByTooltip => Get();
        public static string SelectObjectsColumnObjects => Get();
        public static string SelectObjectsColumnRevitCategory => Get();
        public static string SelectObjectsColumnShapeType => Get();
        public static string SelectObjectsColumnPlanes => Get();
        public static string SelectObjectsColourByLabel => Get();
        public static string SelectObjectsFooterThisImport => Get();

        /// <summary>
        /// count is {0}. SelectObjectsFooterPlanes below takes one int the same way.
        /// </summary>
        public static string SelectObjectsFooterObjects(int count) => Format(Get(), count);

        public static string SelectObjectsFooterPlanes(int count) => Format(Get(), count);

        public static string SelectObjectsNoSelectionWarning => Get();
        public static string SelectObjectsVaries => Get();
        public static string ShapeTypeNative => Get();
        public static string ShapeTypeSolidFamily => Get();
        public static string ShapeTypeMesh => Get();
        public static string ShapeTypeMeshFamily => Get();

        /// <summary>
        /// seconds is {0} and is printed as passed, so 90 shows as 90. Choosing between the
        /// seconds, minutes and minutes-and-seconds forms happens at the call site.
        /// </summary>
        public static string ImportTimeAboutSeconds(int seconds) => Format(Get(), seconds);

        public static string ImportTimeAboutMinutes(int minutes) => Format(Get(), minutes);

        /// <summary>
        /// minutes is {0} and seconds is {1}. This method does not split or carry values, so (1,
        /// 75) prints 1 and 75.
        /// </summary>
        public static string ImportTimeAboutMinutesSeconds(int minutes, int seconds) => Format(Get(), minutes, seconds);

        /// <summary>
        /// The Preview members are plain lookups. PreviewFailed above is the only Preview entry
        /// that takes a value.
        /// </summary>
        public static string PreviewCouldNotGenerate => Get();
        public static string PreviewViewportFailed => Get();
        public static string PreviewInvalidTrbFile => Get();

        /// <summary>
        /// This is the only static field and UiStrings has no static constructor, so the field is
        /// set before the first read of Resources. The base name must match the embedded resource's
        /// full name without culture or extension. Satellite assemblies for other cultures are
        /// found relative to the given assembly. Creating the manager loads no resource set;
        /// loading happens on the first lookup.
        /// </summary>
        private static readonly System.Resources.ResourceManager Resources = new System.Resources.ResourceManager("Brimeto.Valnotec.SolreLioToRevit.Domain.Localization.UiStrings", typeof(UiStrings).Assembly);
    }
}
