using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Obsarix.Lib.IO;
using Obsarix.Lib.Wsi.Annotations.Visiopharm;

namespace Obsarix.Lib.Wsi.Annotations
{
    /// <summary>
    /// Base class for annotations on top of Whole Slide Images
    /// </summary>
    public abstract class AnnotationsLayer
    {
        private string _name;

        /// <summary>
        /// Gets or sets the name
        /// </summary>
        public string Name { get => _name; set => _name = value; }

        /// <summary>
        /// Generic constructor
        /// </summary>
        /// <param name="name"></param>
        public AnnotationsLayer(string name)
        {
            this.Name = name;
        }

        /// <summary>
        /// Kinds of annotation layers
        /// </summary>
        public enum AnnotationsLayerType
        {
            Visiopharm,
            IndicaLabs,
            Wkt,
            NativeAnnotations,
            Aperio
        };

        readonly private AnnotationsLayerType layerType;

        /// <summary>
        /// Gets the annotations layer's type
        /// </summary>
        public virtual AnnotationsLayerType LayerType => layerType;

        /// <summary>
        /// Exports shapes
        /// </summary>
        /// <param name="wsi"></param>
        /// <returns></returns>
        public abstract List<ExportAnnotationShape> ExportShapes(WholeSlideImage wsi);

        /// <summary>
        /// Reads an annotation file in rennedor.core format
        /// </summary>
        /// <param name="rennedorAnnPath">Path to annotation file</param>
        /// <param name="sa">StreamAccessor instance</param>
        /// <returns></returns>
        public static List<AnnotationsLayer> ReadAnnotationFile(string rennedorAnnPath, StreamAccessor sa)
        {

            // Layers listed in the index file are loaded by their extension.
            List<AnnotationsLayer> lstLayers = new List<AnnotationsLayer>();

            using (Stream s = sa.OpenRead(rennedorAnnPath))
            using (StreamReader sr = new StreamReader(s))
            {
                string line = string.Empty;
                while ((line = sr.ReadLine()) != null)
                {
                    // A line must hold exactly one name and one path, so blank lines, lines
                    // without '=', and paths containing '=' are skipped. Empty pieces are dropped,
                    // so "a==b" still counts as two tokens.
                    string[] tokens = line.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                    if (tokens.Length == 2)
                    {
                        string name = tokens[0];
                        string path = tokens[1];

                        // Both sides are lower-cased before comparing, so ".XML" and ".xml" select
                        // the same reader.
                        string ext = Path.GetExtension(path).ToLowerInvariant().Trim();
                        // Listed files that do not exist are skipped without error. Duplicate
                        // names each produce their own layer.
                        if (sa.FileExists(path))
                            using (Stream file = sa.OpenRead(path))
                            {
                                // An extension matching none of the three formats yields no layer,
                                // although the file is still opened. The stream is disposed when
                                // this block ends, so each layer constructor must finish reading
                                // before it returns.
                                if (ext == Constants.AnnotationType_Aperio.ToLowerInvariant())
                                    lstLayers.Add(new Obsarix.Lib.Wsi.Annotations.Aperio.AperioXmlLayer(file, name));
                                else if (ext == Constants.AnnotationType_Visiopharm.ToLowerInvariant())
                                    lstLayers.Add(new MldDataset(file, name));
                                else if (ext == Constants.AnnotationType_IndicaLabs.ToLowerInvariant())
                                    lstLayers.Add(new Obsarix.Lib.Wsi.Annotations.IndicaLabs.IndicaLabsLayer(file, name));
                            }
                    }
                }
            }

            // Order follows the index file; an index with no usable lines gives an empty list.
            return lstLayers;
        }

        /// <summary>
        /// Renders the layer
        /// </summary>
        /// <param name="g"></param>
        /// <param name="wsi"></param>
        /// <param name="bounds"></param>
        /// <param name="scale"></param>
        public virtual void Render(Graphics g, WholeSlideImage wsi, RectangleF bounds, float scale)
        {
        }
    }
}
