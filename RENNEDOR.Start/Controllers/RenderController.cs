/*
 * Serves rendered slide images over HTTP: tiles, arbitrary regions, and associated images such as
 * barcode, thumbnail and macro. Every render path builds a fresh RenderHelper with the configured
 * tile size and a JPEG, quality 80 default. SetUpFormatParameters may override that format and
 * quality from the query. Per-channel query arrays become ChannelRenderOption objects via
 * ProcessChannelOptions, and the helper is awaited with the caller's authentication state. A
 * non-null stream is rewound and returned with the helper's MIME type, while a null result gives
 * an empty 200. JavaFX clients get a wildcard CORS header, and network-share paths get no-cache
 * headers.
 */
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using NSwag.Annotations;
using RENNEDOR.Start.Models;
using Obsarix.Lib;
using Obsarix.Lib.Wsi;
using Obsarix.Lib.Wsi.Render;
using Serilog;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace RENNEDOR.Start.Controllers
{
    /// <summary>
    /// The "[action]" token routes each action at a root path equal to its action name, for example
    /// /tile or /region. The "Public" CORS policy covers all of them, and OpenApiIgnore keeps the
    /// controller out of the NSwag document.
    /// </summary>
    [EnableCors("Public")]
    [Route("[action]")]
    [ApiController, OpenApiIgnore]
    public class RenderController : ControllerBase
    {
        /// <summary>
        /// Holds the CurrentValue read once in the constructor, so configuration reloads after that
        /// are not seen by this instance.
        /// </summary>
        readonly AppConfiguration appConfiguration;
        readonly SlideHelper slideHelper;

        public RenderController(IOptionsMonitor<AppConfiguration> appConfiguration, SlideHelper slideHelper)
        {
            this.appConfiguration = appConfiguration.CurrentValue;
            this.slideHelper = slideHelper;
        }

        /// <summary>
        /// Channel arrays come from custom binders and must line up by position: gamma and color
        /// each as long as channels, and clipping exactly twice as long.
        /// </summary>
        [ActionName("tile")]
        public async Task<IActionResult> RenderTile(
            string sessionID,
            string pathOrUid,
            int timeframe,
            int layer,
            [ModelBinder(BinderType = typeof(IntArrayModelBinder))] int[] channels,
            [ModelBinder(BinderType = typeof(DoubleArrayModelBinder))] double[] channelClipping,
            [ModelBinder(BinderType = typeof(IntArrayModelBinder))] int[] channelColor,
            [ModelBinder(BinderType = typeof(DoubleArrayModelBinder))] double[] gamma,
            int x,
            int y,
            int z,
            bool cache = true,
            string format = null, int quality = -1)
        {
            var isConnected = HttpContext.User.Identity.IsAuthenticated;
            // Starts as JPEG at quality 80; these stay in force unless a non-empty format
            // parameter is given.
            RenderHelper renderHelper = new RenderHelper(slideHelper, appConfiguration.Tilesize, OutputImageFormat.Jpeg, 80);
            if (AllowHeaderCORS(this.Request))
                HttpContext.Response.Headers["Access-Control-Allow-Origin"] = "*";
            if (slideHelper.IsNetworkShare(pathOrUid))
            {
                HttpContext.Response.Headers["Cache-Control"] = "no-cache, no-store, must-revalidate, max-age=0, s-max-age=0";
                HttpContext.Response.Headers["Expires"] = "-1";
                HttpContext.Response.Headers["Pragma"] = "no-cache";
            }

            SetUpFormatParameters(renderHelper, format, quality);
            // Mismatched array lengths throw ArgumentException here, before any rendering starts.
            ChannelRenderOption[] channelOptions = ProcessChannelOptions(channels, channelClipping, channelColor, gamma);

            var ms = await renderHelper.RenderTile(
                pathOrUid,
                timeframe,
                layer,
                channelOptions,
                x,
                y,
                z,
                cache,
                isConnected);

            // A null stream means the helper produced nothing; the caller then gets 200 with no
            // body rather than an error status.
            if (ms != null)
            {
                // Rewinding makes File send the stream from its first byte, whatever position the
                // helper left it at.
                ms.Seek(0, System.IO.SeekOrigin.Begin);
                return File(ms, renderHelper.EncodingMime);
            }
            else
            {
                return Ok();
            }
        }

        /// <summary>
        /// Takes a region as long x, y, width and height plus a double scale. Unlike the tile
        /// action, its response headers are set only after rendering finishes.
        /// </summary>
        [ActionName("region")]
        public async Task<IActionResult> RenderRegion(
            string sessionID,
            string pathOrUid,
            int timeframe,
            int layer,
            [ModelBinder(BinderType = typeof(IntArrayModelBinder))] int[] channels,
            [ModelBinder(BinderType = typeof(DoubleArrayModelBinder))] double[] channelClipping,
            [ModelBinder(BinderType = typeof(IntArrayModelBinder))] int[] channelColor,
            [ModelBinder(BinderType = typeof(DoubleArrayModelBinder))] double[] gamma,
            long x,
            long y,
            long width,
            long height,
            double scale,
            bool drawScaleBar = false,
            bool downloadInsteadOfDisplay = false,
            int drawFilename = 0,
            string format = null, int quality = -1)
        {
            var isConnected = HttpContext.User.Identity.IsAuthenticated;
            RenderHelper renderHelper = new RenderHelper(slideHelper, appConfiguration.Tilesize, OutputImageFormat.Jpeg, 80);

            SetUpFormatParameters(renderHelper, format, quality);
            ChannelRenderOption[] channelOptions = ProcessChannelOptions(channels, channelClipping, channelColor, gamma);
            var ms = await renderHelper.RenderRegion(
                pathOrUid,
                timeframe,
                layer,
                channelOptions,
                x,
                y,
                width,
                height,
                scale,
                drawScaleBar,
                drawFilename,
                isConnected);

            if (AllowHeaderCORS(this.Request))
                HttpContext.Response.Headers["Access-Control-Allow-Origin"] = "*";
            if (slideHelper.IsNetworkShare(pathOrUid))
            {
                HttpContext.Response.Headers["Cache-Control"] = "no-cache, no-store, must-revalidate, max-age=0, s-max-age=0";
                HttpContext.Response.Headers["Expires"] = "-1";
                HttpContext.Response.Headers["Pragma"] = "no-cache";
            }

            if (ms != null)
            {
                ms.Seek(0, System.IO.SeekOrigin.Begin);
                FileStreamResult fsr = new FileStreamResult(ms, renderHelper.EncodingMime);
                // Builds the download name from the last path segment with dots replaced by
                // underscores, then a timestamp and the helper's extension. For example,
                // "slides/case.svs" becomes "case_svs_yyyyMMdd_HHmmss" plus that extension, and a
                // path DirectoryInfo rejects becomes "UnknownRegion_…".
                if (downloadInsteadOfDisplay)
                {
                    String fn = "Region";
                    try { var di = new DirectoryInfo(pathOrUid); fn = di.Name.Replace(".", "_"); }
                    catch (Exception) { fn = "UnknownRegion"; }
                    fn += "_" + TimeString();
                    fsr.FileDownloadName = fn + renderHelper.EncodingExtension;
                }
                return fsr;
            }
            else
            {
                return Ok();
            }
        }

        /// <summary>
        /// Has no ActionName, so the route token makes it reachable under its method name as well
        /// as through the three wrappers below. Orientation, rotation, w and h are passed to the
        /// helper unchanged, with 0 as their default.
        /// </summary>
        public async Task<IActionResult> RenderAssociatedImage(
            string sessionID,
            string pathOrUid,
            AssociatedImageType associatedImageType,
            int orientation = 0,
            int rotation = 0,
            int w = 0,
            int h = 0)
        {
            var isConnected = HttpContext.User.Identity.IsAuthenticated;
            RenderHelper renderHelper = new RenderHelper(slideHelper, appConfiguration.Tilesize, OutputImageFormat.Jpeg, 80);

            if (AllowHeaderCORS(this.Request))
                HttpContext.Response.Headers["Access-Control-Allow-Origin"] = "*";
            if (slideHelper.IsNetworkShare(pathOrUid))
            {
                HttpContext.Response.Headers["Cache-Control"] = "no-cache, no-store, must-revalidate, max-age=0, s-max-age=0";
                HttpContext.Response.Headers["Expires"] = "-1";
                HttpContext.Response.Headers["Pragma"] = "no-cache";
            }

            var ms = await renderHelper.RenderAssociated(
                pathOrUid,
                associatedImageType,
                orientation,
                rotation,
                w,
                h,
                isConnected);

            if (ms != null)
            {
                ms.Seek(0, System.IO.SeekOrigin.Begin);
                return File(ms, renderHelper.EncodingMime);
            }
            else
            {
                return Ok();
            }
        }

        [ActionName("barcode")]
        public async Task<IActionResult> RenderBarcode(
            string sessionID,
            string pathOrUid,
            int rotation = 0)
        {
            if (AllowHeaderCORS(this.Request))
                HttpContext.Response.Headers["Access-Control-Allow-Origin"] = "*";

            // The barcode uses orientation 0 with the caller's rotation, and width and height stay
            // 0.
            return await RenderAssociatedImage(sessionID, pathOrUid, AssociatedImageType.Barcode, 0, rotation);
        }

        [ActionName("thumbnail")]
        public async Task<IActionResult> RenderThumbnail(
            string sessionID,
            string pathOrUid,
            int orientation = 0,
            int w = 0,
            int h = 0)
        {
            if (AllowHeaderCORS(this.Request))
                HttpContext.Response.Headers["Access-Control-Allow-Origin"] = "*";

            // The thumbnail fixes rotation at 0 but forwards orientation and the requested width
            // and height.
            return await RenderAssociatedImage(sessionID, pathOrUid, AssociatedImageType.Thumbnail, orientation, 0, w, h);
        }

        [ActionName("macro")]
        public async Task<IActionResult> RenderMacro(
            string sessionID,
            string pathOrUid,
            int orientation = 0)
        {
            if (AllowHeaderCORS(this.Request))
                HttpContext.Response.Headers["Access-Control-Allow-Origin"] = "*";

            // The macro forwards only orientation; rotation, w and h keep their 0 defaults.
            return await RenderAssociatedImage(sessionID, pathOrUid, AssociatedImageType.Macro, orientation);
        }

        /// <summary>
        /// Formats local time as yyyyMMdd_HHmmss by zero-padding each part to two digits. For
        /// example, 9:05:07 becomes "090507"; the year is not padded.
        /// </summary>
        private string TimeString()
        {
            var dt = System.DateTime.Now;
            return dt.Year.ToString() + dt.Month.ToString().PadLeft(2, '0') + dt.Day.ToString().PadLeft(2, '0') + "_" +
            dt.Hour.ToString().PadLeft(2, '0') + dt.Minute.ToString().PadLeft(2, '0') + dt.Second.ToString().PadLeft(2, '0');
        }

        /// <summary>
        /// Does nothing for a null or empty format, so a quality given without a format is ignored.
        /// With a format, any quality outside 1..100, including the -1 default, becomes 90. Names
        /// match case-insensitively, "tif" and "jpg" are aliases, PNG sets no quality, and an
        /// unknown name leaves the helper unchanged.
        /// </summary>
        private void SetUpFormatParameters(RenderHelper rh, string format, int quality)
        {
            if (!string.IsNullOrEmpty(format))
            {
                if ((quality <= 0) || (quality > 100))
                    quality = 90;
                if (format.Equals("png", System.StringComparison.InvariantCultureIgnoreCase))
                    rh.Format = OutputImageFormat.Png;
                else if (format.Equals("tiff", System.StringComparison.InvariantCultureIgnoreCase) || format.Equals("tif", System.StringComparison.InvariantCultureIgnoreCase))
                {
                    rh.Format = OutputImageFormat.Tiff;
                    rh.ImageQuality = quality;
                }
                else if (format.Equals("jpeg", System.StringComparison.InvariantCultureIgnoreCase) || format.Equals("jpg", System.StringComparison.InvariantCultureIgnoreCase))
                {
                    rh.Format = OutputImageFormat.Jpeg;
                    rh.ImageQuality = quality;
                }
                else if (format.Equals("dicom", System.StringComparison.InvariantCultureIgnoreCase))
                {
                    rh.Format = OutputImageFormat.Dicom;
                    rh.ImageQuality = quality;
                }
            }
        }

        /// <summary>
        /// Pairs each requested channel index with its color, gamma and clipping by position.
        /// </summary>
        private ChannelRenderOption[] ProcessChannelOptions(int[] channels, double[] channelClipping, int[] colors, double[] gammas)
        {
            // handle non-use of gammas, colors and clipping
            if ((channels == null) || (channels.Length == 0))
                return new ChannelRenderOption[] { new ChannelRenderOption() { Index = 0 } };

            // check arguments
            if ((gammas != null) && (gammas.Length > 0) && (gammas.Length != channels.Length))
                throw new ArgumentException(string.Format("Expected {0} but got {1}", channels.Length, gammas.Length));

            // Gamma and color arrays may be null or empty to mean unused; otherwise their length
            // must equal the channel count.
            if ((colors != null) && (colors.Length > 0) && (colors.Length != channels.Length))
                throw new ArgumentException(string.Format("Expected {0} but got {1}", channels.Length, colors.Length));

            // Without clipping values each channel keeps only its index, color and gamma. A
            // missing or empty color array gives -1, and a missing or empty gamma array leaves
            // Gamma null.
            if ((channelClipping == null) || (channelClipping.Length == 0))
            {
                return channels.Select((channel, index) => new ChannelRenderOption
                {
                    Index = channel,
                    Color = (colors?.Length > 0) ? colors[index] : -1,
                    Gamma = (gammas?.Length > 0) ? gammas[index] : null
                }).ToArray();
            }

            // Clipping holds a low and high value per channel, in percent.
            if (2 * channels.Length != channelClipping.Length)
                throw new ArgumentException(string.Format("Expected {0} but got {1}", 2 * channels.Length, channelClipping.Length));

            ChannelRenderOption[] all = new ChannelRenderOption[channels.Length];

            // Steps over clipping pairs, with i / 2 as the channel slot. For example, channels
            // [0,2] and clipping [5,95,10,120] give channel 0 (0.05,0.95) and channel 2
            // (0.10,1.0), since each value is clamped to 0..100 and then divided by 100.
            for (var i = 0; i < channelClipping.Length; i += 2)
            {
                all[i / 2] = new ChannelRenderOption
                {
                    Index = channels[i / 2],
                    Gamma = (gammas?.Length > 0) ? gammas[i / 2] : null,
                    Clipping = new ChannelRenderOption.ChannelClipping(Clamp(channelClipping[i], 0, 100) / 100, Clamp(channelClipping[i + 1], 0, 100) / 100),
                    Color = (colors?.Length > 0) ? colors[i / 2] : -1
                };
            }

            return all;
        }

        /// <summary>
        /// Caps at max first, then raises to min. For example, Clamp(150,0,100) is 100 and
        /// Clamp(-3,0,100) is 0; if min exceeds max, min wins.
        /// </summary>
        private double Clamp(double value, double min, double max)
        {
            return Math.Max(Math.Min(max, value), min);
        }
        private bool AllowHeaderCORS(HttpRequest req)
        {
            // Make an exception for Java access,which seems to neglect CORS headers
            if (req.Headers["User-Agent"].ToString().Contains("JavaFX/") && (req.Headers["Origin"].ToString() == String.Empty || req.Headers["Origin"].ToString() == "jar:file://"))
                return true;
            else
                return false;
        }
    }
}
