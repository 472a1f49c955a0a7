/*
 * Gives each item a Guid identity: a fresh random one by default, or a non-empty one supplied by
 * the caller.
 */
using System;

namespace WelleVia.Utils.Revit
{
    /// <summary>
    /// Item with unique Guid
    /// </summary>
    public class GuidBasedContainerItem
    {
        public Guid ID { get; private set; }

        protected GuidBasedContainerItem()
        {
            ID = Guid.NewGuid();
        }

        public GuidBasedContainerItem(Guid parID) : this()
        {
            if (parID == Guid.Empty)
            {
                throw new ArgumentException("Guid cannot be empty", nameof(parID));
            }
            ID = parID;
        }

        /// <summary>
        /// Unlike the public constructor, this does no empty check.
        /// </summary>
        internal void SetGuid(Guid guid)
        {
            ID = guid;
        }
    }
}
