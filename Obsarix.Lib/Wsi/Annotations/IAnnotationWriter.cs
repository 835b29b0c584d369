/*
 * Implementers expose a settable shape list, an Extension string and a Write that takes a
 * WholeSlideImage.
 */
using System.Collections.Generic;

namespace Obsarix.Lib.Wsi.Annotations
{
    public interface IAnnotationWriter
    {
        List<ExportAnnotationShape> Shapes { get; set; }

        string Extension { get; }

        void Write(WholeSlideImage wsi);
    }
}
