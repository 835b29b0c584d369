/*
 * Holds the settings for a collection of whole slide images: source paths or already opened
 * images, a horizontal or vertical layout, a row count and a tile margin. The class only stores
 * these values and does not check or use them itself.
 */
namespace Obsarix.Lib.Wsi
{
    public class CollectionWsiConfig
    {
        private int m_collectionRows;
        /// <summary>
        /// The margin is 256 unless a caller sets another value.
        /// </summary>
        private int m_margin = 256;

        private string[] m_sources;
        private WholeSlideImage[] m_wsiSources;
        private CollectionLayouts m_layout;

        public int CollectionRows { get { return this.m_collectionRows; } set { this.m_collectionRows = value; } }

        public int CollectionTileMargin { get { return this.m_margin; } set { this.m_margin = value; } }

        public string[] Sources { get { return this.m_sources; } set { this.m_sources = value; } }

        public WholeSlideImage[] WholeSlideImageSources { get { return this.m_wsiSources; } set { this.m_wsiSources = value; } }

        public CollectionLayouts CollectionLayout { get { return this.m_layout; } set { this.m_layout = value; } }

        public enum CollectionLayouts
        {
            Horizontal,
            Vertical
        }

        public CollectionWsiConfig()
        {
        }
    }
}
