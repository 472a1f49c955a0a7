/*
 * Holds the active translation configuration in static state and gives the translator helper
 * accessors to it. Most accessors read Configuration, so SetConfiguration has to run first. Two
 * values are shared between calls: SetLevelOfDetail stores a detail level that GetLevelOfDetail
 * later returns, and SaveThumbnailImageFromView stores the path that GetThumbnailImagePath
 * returns.
 */
using Autodesk.Revit.ApplicationServices;

using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Security.Cryptography;
using System;
using Brimeto.Technology.RevitTrbTranslator.Models;
using Brimeto.Technology.RevitTrbTranslator.Utils;
using WelleVia.Utils;
using WelleVia.Utils.Enums;
using View = Autodesk.Revit.DB.View;

namespace Brimeto.Technology.RevitTrbTranslator.Core
{
    public static class TranslationManager
    {
        ///<summary>
        /// Postfixes to denote demo translations (for IFC3 and Trb file)
        ///</summary>
        private const string NAME_POSTFIX = "";
        private const string PATH_POSTFIX = "";
        internal static TranslationConfiguration Configuration { get; private set; }
        public static ViewDetailLevel InitialViewLod { get; set; }
        private static ViewDetailLevel LevelOfDetail { get; set; }
        private static string TrumbnailImagePath { get; set; }
        internal static void SetConfiguration(TranslationConfiguration config)
        {
            // Validation runs before the new configuration replaces the stored one.
            config.Validate();
            Configuration = config;
        }
        internal static Document GetDocument() => Configuration.Document;
        internal static bool IsRoomTranslate() => Configuration.IsRoomTranslation;
        internal static View3D GetCurrentView3d() => Configuration.SelectedView;
        /// <summary>
        /// The lowercased title is matched anywhere, so "Chair.RFA" counts as a family file.
        /// </summary>
        internal static bool IsRfaFile() => Configuration.Document.Title.ToLower().Contains(".rfa");
        internal static MessageResult ShowMessage(MessageInfo message)
        => Configuration.OnMessage == null ? MessageResult.None : Configuration.OnMessage(message);
        internal static void SaveThumbnailImageFromView(Autodesk.Revit.DB.View view)
        {
            // Without a callback, the stored path keeps its previous value, which is null before
            // any save.
            if (Configuration.OnSaveThumbnailImageFromView != null)
            {
                TrumbnailImagePath = Configuration.OnSaveThumbnailImageFromView(view);
            }
        }
        internal static Application GetApplication() => Configuration.Application;
        /// <summary>
        /// Three rules are tried in order, and the first match wins: line skip (curve categories
        /// only), then medium, then skip. Each rule needs its set flag, the type in its type list,
        /// and min &lt;= count &lt; max. For example, with a medium range of 100 to 1000, a count
        /// of 1000 does not match, so it falls through to the skip rule or to InitialViewLod.
        /// </summary>
        internal static void SetLevelOfDetail(BuiltInCategory category, string type, int count)
        {
            LodConfiguration lod_cfg = Configuration.LodConfiguration;
            bool isCurve = false;
            // Any category whose enum name contains "curve" or "line" in any case counts as a
            // curve, for example OST_Lines.
            if (category.ToString().ToLower().IndexOf("curve") != -1 || category.ToString().ToLower().IndexOf("line") != -1)
            {
                isCurve = true;
            }
            if (isCurve && lod_cfg.lod_line_skip_set &&
                lod_cfg.lod_line_skip_types.IndexOf(type) != -1 && 
                count >= lod_cfg.lod_line_skip_min && count < lod_cfg.lod_line_skip_max)
            {
                LevelOfDetail = ViewDetailLevel.Undefined;
            } else if (lod_cfg.lod_medium_set &&
                lod_cfg.lod_medium_types.IndexOf(type) != -1 &&
                count >= lod_cfg.lod_medium_min && count < lod_cfg.lod_medium_max)
            {
                LevelOfDetail = ViewDetailLevel.Medium;
            } else if (lod_cfg.lod_skip_set &&
                lod_cfg.lod_skip_types.IndexOf(type) != -1 &&
                count >= lod_cfg.lod_skip_min && count < lod_cfg.lod_skip_max)
            {
                LevelOfDetail = ViewDetailLevel.Undefined;
            } else 
            {
                // InitialViewLod is public and set by callers; it is the level used when no rule
                // matches.
                LevelOfDetail = InitialViewLod;
            }
        }

        internal static ViewDetailLevel GetLevelOfDetail()
        {
            // This returns the level from the latest SetLevelOfDetail call, or the enum's default
            // value before the first call.
            return LevelOfDetail;
        }
        internal static ModelUploadAlignmentMode GetAlignmentMode() => Configuration.ModelUploadAlignmentMode;
        internal static bool PrintUnProcessedProperty() => Configuration.PrintUnprocessedProperty;
        internal static List<double> GetMatrixFromSharedPoint()
        {
            Document revitDoc = GetDocument();
            return ConversionUtilities.GetMatrixFromSharedPoint(revitDoc, 1.0);
        }
        internal static List<double> GetMatrixFromProjectBasePoint()
        {
            Document revitDoc = GetDocument();
            return ConversionUtilities.GetMatrixFromProjectBasePoint(revitDoc, 1.0);
        }
        /// <summary>
        /// Returns the default when the element is null, the parameter is missing, or AsString
        /// yields null. Otherwise it returns the trimmed text, so a value of only spaces becomes ""
        /// rather than the default.
        /// </summary>
        internal static string GetParameterAsString(Element parRevitElement, BuiltInParameter parParameter, string parDefaultValue = "")
        {
            if (parRevitElement == null)
                return parDefaultValue;

            Parameter par1 = parRevitElement.get_Parameter(parParameter);
            string par1value = parDefaultValue;

            if (par1 != null)
            {
                string par1valueTmp = par1.AsString();
                if (par1valueTmp != null)
                    par1value = par1valueTmp.Trim();
            }

            return par1value;
        }
        internal static List<double> GetTranslationMatrix()
        {
            Document document = GetDocument();
            return ConversionUtilities.GetRotationTranslationScaleMatrix(document);
        }
        internal static string GetOutputFilePath() => Configuration.OutputPath;
        internal static string GetUploadFileName() => Configuration.UploadFileName;
        internal static ApplicationInfo GetApplicationInfo() => Configuration.ApplicationInfo;
        internal static OwnerInfo GetOwnerInfo() => Configuration.OwnerInfo;

        internal static string GetThumbnailImagePath() => TrumbnailImagePath;
        
        /// <summary>
        /// Does not touch Configuration, so it works before SetConfiguration; the IfcTypeMapper
        /// constructor logs through it.
        /// </summary>
        internal static LoggerBase Logger() => SingletonLogger<RevitTrbLogger>.Instance;
    }
}
