/*
 * Holds the names given to Revit transactions, most of them built by putting one of two prefixes
 * in front of a label. GetTransactionNames collects every public static readonly string of the
 * class by reflection and leaves out the two bare prefixes. It keeps the result in a private
 * static set, so later calls skip the reflection and return that same instance.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace WelleVia.Utils.Revit
{
    public static class CustomTransactions
    {
        /// <summary>
        /// Static initializers run in declaration order, so this prefix must stay above the fields
        /// that use it; if it were moved below them, it would still be null when they are built and
        /// APPLY_AVATAR_ROTATION would become just " Apply avatar rotation".
        /// </summary>
        public static readonly string LIVECOL_PREFIX = "[Livecol]";
        public static readonly string APPLY_AVATAR_ROTATION = LIVECOL_PREFIX + " Apply avatar rotation";
        public static readonly string ADD_AVATAR = LIVECOL_PREFIX + " Add avatar";
        public static readonly string MOVE_AVATAR = LIVECOL_PREFIX + " Move avatar";
        public static readonly string REMOVE_AVATAR = LIVECOL_PREFIX + " Remove avatar";
        public static readonly string REMOVE_ALL_AVATARS = LIVECOL_PREFIX + " Remove all avatars";
        public static readonly string HIDE_ALL_AVATARS = LIVECOL_PREFIX + " Hide all avatars";
        public static readonly string SHOW_ALL_AVATARS = LIVECOL_PREFIX + " Hide all avatars";
        public static readonly string HIDE_ALL_IMPORTED_MODELS = LIVECOL_PREFIX + " Hide all imported models";
        public static readonly string SHOW_ALL_IMPORTED_MODELS = LIVECOL_PREFIX + " Hide all imported models";
        public static readonly string INITIAL_AVATAR_ROTATION = LIVECOL_PREFIX + " Initial rotation";
        public static readonly string ADD_AVATAR_NAME = LIVECOL_PREFIX + " Avatar name addition";
        public static readonly string REMOVE_ELEMENT_FROM_VIEW = LIVECOL_PREFIX + " Removed element";
        public static readonly string FORCE_ELEMENT_PINNED = LIVECOL_PREFIX + " Pinned element";
        public static readonly string CHANGE_EXTERNAL_MODEL_PLACEMENT = LIVECOL_PREFIX + " Change external model placement";
        public static readonly string ROTATE_EXTERNAL_MODEL = LIVECOL_PREFIX + " Rotate external model";
        public static readonly string COMMON_UTILS_PREFIX = "[TCRVT Utils]";
        public static readonly string REFRESH_PERSPECTIVE_CAMERA = COMMON_UTILS_PREFIX + " Refresh perspective camera";
        public static readonly string TOGGLE_CAMERA_PROJECTION_MODE = COMMON_UTILS_PREFIX + " Toggle camera projection mode";

        // Extension transactions
        public static readonly string LINK_IFC_FILE = "Link IFC File";

        public static readonly string OPEN_IFC_REFERENCE = "Open IFC Reference File";
        public static readonly string IMPORT_SKP = "Import ValnoTec File";
        public static readonly string DELETE_IFC_LINKS = "Remove Linked IFC/SKP Files";
        public static readonly string REVIT_TRB_CONVERTER = "rvt2bsq";
        /// <summary>
        /// A property rather than a field, so GetFields never sees it; it stays null until the
        /// first GetTransactionNames call fills it.
        /// </summary>
        private static HashSet<string> TransactionNames { get; set; }

        public static HashSet<string> GetTransactionNames()
        {
            // Every caller receives this one set, so anything a caller adds or removes is seen by
            // every later caller.
            if (TransactionNames != null)
            {
                return TransactionNames;
            }
            else
            {
                // Collect the values of all public static read-only fields of this class into a HashSet<string>.
                HashSet<string> set = new HashSet<string>();
                // IsInitOnly keeps readonly fields and excludes const fields, so a name declared
                // const would silently drop out of the set.
                typeof(CustomTransactions).GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.IsInitOnly).ToList().
                    ForEach(f =>
                    {
                        // Every public static readonly field must be a string, otherwise this cast
                        // throws InvalidCastException; equal values collapse into one entry of the
                        // set.
                        var val = (string)f.GetValue(null);
                        // Skip the initial part of the transaction name
                        if (val != LIVECOL_PREFIX && val != COMMON_UTILS_PREFIX)
                        {
                            set.Add(val);
                        }
                    });
                TransactionNames = set;
                return TransactionNames;
            }
        }
    }
}
