using std;

namespace Brimeto.Technology.ModelViewerCore.InteropDx
{
    /// <summary>
    /// View state of one loaded file: the native entity properties of its entities (one 32-byte
    /// EntityProperties each) and whether all of them are loaded.
    /// </summary>
    internal unsafe class SolreLioProperties
    {
        private bz* m_pEntityProperties;
        private bool m_AllLoaded;

        public bz* GetEntityProperties()
        {
            return m_pEntityProperties;
        }

        public bool IsAllLoaded()
        {
            return m_AllLoaded;
        }

        public void SetAllLoaded(bool allLoaded)
        {
            m_AllLoaded = allLoaded;
        }
    }
}
