/*
 * Describes an image for clients: pixel size, micrometres per pixel, tile pyramid settings,
 * modification time and file size, plus time frames, name-value metadata and associated image
 * types. The list properties start empty, and only this class or a subclass can replace them, so
 * outside code adds items to them instead of assigning new lists.
 */
using System;
using System.Collections.Generic;

namespace RENNEDOR.Start.Models
{
    public class ImageInfo
    {
        public string Filename { get; set; }

        public class Metadata
        {
            /// <summary>
            /// The parameterless constructor lets a serializer create metadata entries.
            /// </summary>
            public Metadata() { }

            public string Name { get; set; }
            public string Value { get; set; }
        }

        public double MicrometresPerPixelX { get; set; }
        public double MicrometresPerPixelY { get; set; }

        public int MaxZoomLevel { get; set; }
        public long Width { get; set; }
        public long Height { get; set; }

        public string BackgroundColor { get; set; }
        public DateTime? LastModified { get; set; }

        public int TileSize { get; set; }

        public string BaseUrl { get; set; }

        public long PhysicalSize { get; set; }

        public List<TimeFrame> TimeFrames { get; protected set; } = new List<TimeFrame>();

        public List<Metadata> MetaData { get; protected set; } = new List<Metadata>();

        public List<string> AssociatedImageTypes { get; protected set; } = new List<string>();

        public string ErrorMessage { get; set; }
    }
}
