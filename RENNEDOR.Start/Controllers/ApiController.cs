using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using Obsarix.Lib;
using Obsarix.Lib.IO;
using Obsarix.Lib.Wsi;
using RENNEDOR.Start.Models;
using RENNEDOR.Start.Models.RootDirectories;
using System.Drawing;
using System.Collections.Generic;
using System.Security.Claims;
using RENNEDOR.Start.Models.RennedorCore;
using System.Net.NetworkInformation;
using static RENNEDOR.Start.Models.RootDirectories.RootDirectory;
using Serilog;
using Obsarix.Lib.Anonymization;

namespace RENNEDOR.Start.Controllers
{
	/// <summary>
	/// API implementation
	/// </summary>
	[EnableCors("Public")]
	[ApiController]
	[Route("api/json/[action]")]
	public class ApiController : ControllerBase
	{
		private readonly AppConfiguration appConfiguration;
		private readonly IMemoryCache wsiCache;
		private readonly RootDirectoriesRepository rdRepository;
		private readonly SlideHelper slideHelper;

		/// <summary>
		/// ctor
		/// </summary>
		/// <param name="appConfiguration"></param>
		/// <param name="cache"></param>
		/// <param name="rdRepository"></param>
		/// <param name="slideHelper"></param>
		public ApiController(IOptionsMonitor<AppConfiguration> appConfiguration, IMemoryCache cache, RootDirectoriesRepository rdRepository, SlideHelper slideHelper)
		{
			this.appConfiguration = appConfiguration.CurrentValue;
			this.wsiCache = cache;
			this.rdRepository = rdRepository;

			this.slideHelper = slideHelper;
		}

		/// <summary>
		/// 
		/// # GetVersionInfo
		/// 
		/// Retrieves version information of API/server.
		/// 
		/// ## Response
		/// API endpoint aliases:
		/// 
		/// * */api/rest/GetVersionInfo*
		/// * */api/rest/GetVersionInfo.js*
		/// * */api/json/GetVersionInfo*
		/// * */api/json/GetVersionInfo.js*
		/// 
		/// When all went well, a `200` response is returned that contains the version info as a_payload_.
		/// 
		/// ## Examples
		/// 
		/// Request JS data:
		/// /api/json/GetVersionInfo.js
		/// 
		/// Request CSV data:
		/// /api/json/GetVersionInfo
		/// 
		/// </summary>
		/// <returns>Version information string.</returns>
		[HttpGet]
		[ActionName("GetVersionInfo")]
		[Produces("application/json")]
		public IActionResult GetVersionInfo()
		{
			if (AllowHeaderCORS(Request))
			{
				Response.Headers["Access-Control-Allow-Origin"] = "*";
			}

			return Ok(VersionInfo.VersionFull);
		}

		/// <summary>
		/// 
		/// # GetBuildDate
		/// 
		/// Retrieves version information of API/server.
		/// 
		/// ## Response
		/// API endpoint aliases:
		/// 
		/// * */api/rest/GetBuildDate*
		/// * */api/rest/GetBuildDate.js*
		/// * */api/json/GetBuildDate*
		/// * */api/json/GetBuildDate.js*
		/// 
		/// When all went well, a `200` response is returned that contains the version info as a payload.
		/// 
		/// ## Examples
		/// 
		/// Request JS data:
		/// /api/json/GetBuildDate.js
		/// 
		/// Request CSV data:
		/// /api/json/GetBuildDate
		/// 
		/// </summary>
		/// <returns>Version information string.</returns>
		[HttpGet]
		[ActionName("GetBuildDate")]
		[Produces("application/json")]
		public IActionResult GetBuildDate()
		{
			if (AllowHeaderCORS(Request))
			{
				Response.Headers["Access-Control-Allow-Origin"] = "*";
			}

			return Ok(VersionInfo.BuildDate);
		}

		/// <summary>
		/// 
		/// # GetAPIVersion
		/// 
		/// Retrieves version information of API/server.
		/// 
		/// ## Response
		/// API endpoint aliases:
		/// 
		/// * */api/rest/GetAPIVersion*
		/// * */api/rest/GetAPIVersion.js*
		/// * */api/json/GetAPIVersion*
		/// * */api/json/GetAPIVersion.js*
		/// 
		/// When all went well, a `200` response is returned that contains the version info as a payload.
		/// 
		/// ## Examples
		/// 
		/// Request JS data:
		/// /api/json/GetAPIVersion.js
		/// 
		/// Request CSV data:
		/// /api/json/GetAPIVersion
		/// 
		/// </summary>
		/// <returns>Version information string.</returns>
		[HttpGet]
		[ActionName("GetAPIVersion")]
		[Produces("application/json")]
		public IActionResult ApiVersion()
		{
			return Ok("1.1.0");
		}

		/// <summary>
		/// 
		/// # IsLite
		/// 
		/// Checks whether or not the server in the lite flavour of the API.
		/// 
		/// ## Response
		/// API endpoint aliases:
		/// 
		/// * */api/rest/IsLite*
		/// * */api/rest/IsLite.js*
		/// * */api/json/IsLite*
		/// * */api/json/IsLite.js*
		/// 
		/// When all went well, a `200` response is returned that contains the version info as a payload.
		/// 
		/// ## Examples
		/// 
		/// Request JS data:
		/// /api/json/IsLite.js
		/// 
		/// Request CSV data:
		/// /api/json/IsLite
		/// 
		/// </summary>
		/// <returns>Version information string.</returns>
		[HttpGet]
		public IActionResult IsLite()
		{
			if (AllowHeaderCORS(Request))
			{
				Response.Headers["Access-Control-Allow-Origin"] = "*";
			}

			return Ok(true);
		}

		#region IHMS image rendering API

		/// <summary>
		/// Returns the current rendering options for the indicated image
		/// </summary>
		/// <param name="pathOrUid">Path or UID</param>
		/// <returns>IHMS ImageRenderingOptions object as a payload</returns>
		/// <remarks>
		/// API endpoint aliases:
		///
		/// * `GET /api/rest/GetRenderingOptions?pathOrUid={pathOrUid}`
		/// * `GET /api/json/GetRenderingOptions?pathOrUid={pathOrUid}`
		/// </remarks>
		[HttpGet]
		[ActionName("GetRenderingOptions")]
		[ProducesResponseType(typeof(ImageRenderingOptions), 200)]
		[ProducesResponseType(typeof(ApiError), 400)]
		public IActionResult GetRenderingOptions(string pathOrUid)
		{
			return Ok(new ImageRenderingOptions() { Brightness = null, Channels = null, Contrast = null, Gamma = null });
		}

		#endregion

		#region Image pyramid API

		/// <summary>
		/// 
		/// # GetRootDirectories
		/// 
		/// Get the list of root directories.
		/// 
		/// _(These folders should contain groups of slideside files.)_
		/// 
		/// ## Response
		/// 
		/// API endpoint aliases:
		/// 
		/// * */api/rest/GetRootDirectories*
		/// * */api/rest/GetRootDirectories.js*
		/// * */api/json/GetRootDirectories*
		/// * */api/json/GetRootDirectories.js*
		/// 
		/// When all went well, a `200` response is returned that contains the list of
		/// root directory names as a payload. If not, a `400` response is returned.
		/// 
		/// ## Examples
		/// 
		/// Request JS data:
		/// 
		/// /api/json/GetRootDirectories.js
		/// 
		/// Request CSV data:
		/// 
		/// /api/json/GetRootDirectories
		/// 
		/// </summary>
		/// <returns>The list of root directories.
		/// </returns>
		[ProducesResponseType(typeof(string[]), 200)]
		[ProducesResponseType(typeof(ApiError), 400)]
		public IActionResult GetRootDirectories()
		{
			if (AllowHeaderCORS(Request))
			{
				Response.Headers["Access-Control-Allow-Origin"] = "*";
			}

			return Ok(
				rdRepository.GetRootDirectories(null)
				.Where(rd => !rd.Offline)
				.OrderBy(rd => rd.Alias)
				.Select(rd => rd.Alias)
				.ToArray()
			);
		}

		/// <summary>
		/// # GetDirectories
		/// 
		/// Gets the list of directories at specified path location.
		/// 
		/// ## Response
		/// 
		/// API endpoint aliases:
		/// 
		/// * */api/rest/GetDirectories*
		/// * */api/rest/GetDirectories.js*
		/// * */api/json/GetDirectories*
		/// * */api/json/GetDirectories.js*
		/// 
		/// When all went well, a _200_ response is returned that contains the list of
		/// directory names as a_payload_. If not, a _400_ response is returned.
		/// 
		/// ## Examples
		/// 
		/// Get the list of directories from the root directory:
		/// 
		/// http://localhost:9765/api/json/GetDirectories.js?path=localhost:/Slides
		/// 
		/// Get the list of directories from directory 'Folder':
		/// 
		/// http://localhost:9765/api/json/GetDirectories.js?path=localhost:/Slides%5CFolder
		/// 
		/// Get a 'flat list' of directories with full paths (e.g. no other empty directories) from directory 'Folder':
		/// 
		/// http://localhost:9765/api/json/GetDirectories.js?path=localhost:/Slides%5CFolder&amp;scope=FlatList
		/// </summary>
		/// <param name="path">Path to retrieve directories from.</param>
		/// <param name="scope">List directories recursively?</param>
		/// <returns>The list of directories at path location.
		/// </returns>
		[ProducesResponseType(typeof(string[]), 200)]
		[ProducesResponseType(typeof(ApiError), 400)]
		public IActionResult GetDirectories(string path, SearchScope scope)
		{
			try
			{
				if (AllowHeaderCORS(Request))
				{
					Response.Headers["Access-Control-Allow-Origin"] = "*";
				}

				if (string.IsNullOrEmpty(path))
				{
					// return a list of root directories
					return GetRootDirectories();
				}

				return Ok(rdRepository.GetDirectories(path, scope));
			}
			catch (UnauthorizedAccessException)
			{
				return BadRequest(new ApiError(ApiError.ErrorCode.AccessDenied));
			}
			catch (DirectoryNotFoundException)
			{
				return BadRequest(new ApiError(ApiError.ErrorCode.DirectoryNotFound));
			}
			catch (Exception e)
			{
				return BadRequest(new ApiError(ApiError.ErrorCode.Unknown, e.Message));
			}
		}

		/// <summary>
		/// 
		/// # GetFiles
		/// 
		/// Gets the list of files in a directory at specified path location.
		/// 
		/// ## Response
		/// 
		/// API endpoint aliases:
		/// 
		/// * */api/rest/GetFiles*
		/// * */api/rest/GetFiles.js*
		/// * */api/json/GetFiles*
		/// * */api/json/GetFiles.js*
		/// 
		/// When all went well, a _200_ response is returned that contains the list of
		/// files as a_payload_. If not, a _400_ response is returned.
		/// 
		/// ## Examples
		/// 
		/// Get the list of supported files in the root directory:
		/// 
		/// /api/json/GetFiles.js?path=WebSamples:/
		/// 
		/// Get the list of supported files from directory 'Folder':
		/// 
		/// /api/json/GetFiles.js?path=WebSamples:/CMU-1
		/// </summary>
		/// <param name="path">Path to retrieve files from.</param>
		/// <param name="scope">List files recursively?</param>
		/// <returns>The list of files at path location
		/// </returns>
		[ProducesResponseType(typeof(string[]), 200)]
		[ProducesResponseType(typeof(ApiError), 400)]
		public IActionResult GetFiles(string path, int scope)
		{
			// validate input
			if (string.IsNullOrEmpty(path))
			{
				return BadRequest(new ApiError(ApiError.ErrorCode.InvalidArguments, "path cannot be null or empty"));
			}

			try
			{
				if (AllowHeaderCORS(Request))
				{
					Response.Headers["Access-Control-Allow-Origin"] = "*";
				}

				var result = rdRepository.GetFiles(path, (SearchScope)scope);

				return Ok(result);
			}
			catch (UnauthorizedAccessException)
			{
				return BadRequest(new ApiError(ApiError.ErrorCode.AccessDenied));
			}
			catch (DirectoryNotFoundException)
			{
				return BadRequest(new ApiError(ApiError.ErrorCode.DirectoryNotFound));
			}
			catch (Exception e)
			{
				return BadRequest(new ApiError(ApiError.ErrorCode.Unknown, e.Message));
			}
		}

		/// <summary>
		/// 
		/// # GetImageInfo
		/// 
		/// Gets image metadata at path or UID location.
		/// 
		/// The UID parameter takes the form of `base64(RootDirectoryURI\RelativeImagePath)`.
		///
		/// E.g. `base64(WebSamples:/CMU-1/CMU-1.mrxs)`.
		/// 
		/// ## Response
		/// 
		/// API endpoint URLs:
		/// 
		/// * */api/rest/GetImageInfo*
		/// * */api/rest/GetImageInfo.js*
		/// * */api/json/GetImageInfo*
		/// * */api/json/GetImageInfo.js*
		/// 
		/// When all went well, a `200` response is returned that contains image metadata as a payload. If not, a `400` response is returned.
		/// 
		/// ## Examples
		/// 
		/// Get the image info for the `CMU-1.mrxs` image:
		/// 
		/// /api/json/GetImageInfo.js?pathOrUid=WebSamples:/CMU-1/CMU-1.mrxs
		/// 
		/// Gets the image info for one of the available “R&amp;D” images (UID based):
		/// 
		/// /api/json/GetImageInfo.js?pathOrUid=localhost:/Slides/20x/074-14_750_750_004286.tif
		/// 
		/// </summary>
		/// <param name="pathOrUid">Relative path to image or UID of image.</param>
		/// <returns>Image info data.</returns>
		[ProducesResponseType(typeof(ImageInfo), 200)]
		[ProducesResponseType(typeof(ApiError), 400)]
		public IActionResult GetImageInfo(string pathOrUid)
		{
			try
			{
				if (AllowHeaderCORS(Request))
				{
					Response.Headers["Access-Control-Allow-Origin"] = "*";
				}

				return Ok(ImageInfo(pathOrUid));
			}
			catch (UnauthorizedAccessException)
			{
				return BadRequest(new ApiError(ApiError.ErrorCode.AccessDenied));
			}
			catch (FileNotFoundException e)
			{
				return BadRequest(new ApiError(ApiError.ErrorCode.ImageNotFound, e.Message));
			}
			catch (WsiException e)
			{
				return BadRequest(new ApiError(ApiError.ErrorCode.ImageNotReadable, e.Message));
			}
			catch
			{
				return BadRequest(new ApiError(ApiError.ErrorCode.ImageNotFound));
			}
		}

		/// <summary>
		/// Gets image metadata at path or UID location.
		/// 
		/// The UID parameter takes the form of `base64(RootDirectoryURI\RelativeImagePath)`.
		/// 
		/// E.g. `base64(WebSamples:/CMU-1/CMU-1.mrxs)`.
		///
		/// ## Response
		///
		/// API endpoint URLs:
		/// 
		/// * */api/rest/GetImagesInfo*
		/// * */api/rest/GetImagesInfo.js*
		/// * */api/json/GetImagesInfo*
		/// * */api/json/GetImagesInfo.js*
		/// 
		/// When all went well, a `200` response is returned that contains image metadata as a payload. If not, a `400` response is returned.
		/// 
		/// ## Examples
		/// 
		/// Get the image info for the `CMU-1.mrxs` image:
		/// 
		/// /api/json/GetImageInfo.js?pathOrUid=WebSamples:/CMU-1/CMU-1.mrxs
		/// 
		/// Gets the image info for one of the available “R&amp;D” images (UID based):
		/// 
		/// /api/json/GetImageInfo.js?pathOrUid=localhost:/Slides/20x/074-14_750_750_004286.tif
		/// 
		/// </summary>
		/// <param name="model">Relative paths to images or UIDs of images.</param>
		/// <returns>Image info data.</returns> 
		[ProducesResponseType(typeof(ImageInfo[]), 200)]
		[ProducesResponseType(typeof(ApiError), 400)]
		[HttpPost]
		public IActionResult GetImagesInfo([FromBody] ImagesInfoParameters model)
		{
			var result = new List<ImageInfo>();

			var pathOrUids = model.PathOrUids;
			if (pathOrUids == null || pathOrUids.Length == 0)
			{
				return Ok();
			}

			// remove duplicates
			var distinctPathOrUids = pathOrUids.Distinct().ToArray();

			foreach (var pathOrUid in distinctPathOrUids)
			{
				try
				{
					result.Add(ImageInfo(pathOrUid));
				}
				catch (Exception e)
				{
					result.Add(new ImageInfo()
					{
						Filename = pathOrUid,
						ErrorMessage = e.Message
					});
				}
			}

			if (AllowHeaderCORS(Request))
			{
				Response.Headers["Access-Control-Allow-Origin"] = "*";
			}

			return Ok(result.ToArray());
		}

		/// <summary>
		/// Get all “related” files for a slide.
		/// 
		/// Defined by default as all “companion files” for one or more image(s) (_technically:
		/// all files living in the same subfolder_), although it includes some extra logic for certain
		/// image types (e.g. for an Olympus Slideside file, it would return both the
		/// corresponding `.vsi` and `.ets` file).
		/// 
		/// The UID parameter takes the form of `base64(RootDirectoryURI\RelativeImagePath)`.
		/// 
		/// E.g. `base64(WebSamples:/CMU-1/CMU-1.mrxs)`.
		/// 
		/// ## Response
		/// 
		/// API endpoint aliases:
		/// 
		/// * */api/rest/EnumerateAllFilesForSlide*
		/// * */api/rest/EnumerateAllFilesForSlide.js*
		/// * */api/json/EnumerateAllFilesForSlide*
		/// * */api/json/EnumerateAllFilesForSlide.js*
		/// 
		/// When all went well, a `200` response is returned that contains all image-related files as a payload. If not, a `400` response is returned.
		/// 
		/// ## Examples
		/// 
		/// Gets the related image files for the MRXS image `CMU-1.mrxs`:
		/// 
		/// /api/json/EnumerateAllFilesForSlide.js?pathOrUid=WebSamples:/CMU-1/CMU-1.mrxs
		/// 
		/// Gets the related image files for one of the available “R&amp;D” images (UID based):
		/// 
		/// /api/json/EnumerateAllFilesForSlide.js?pathOrUid=localhost:/Slides/20x/074-14_750_750_004286.tif
		/// 
		/// </summary>
		/// <param name="pathOrUid">Image to retrieve information from.</param>
		/// <returns>Related files listing.</returns>
		[ProducesResponseType(typeof(string[]), 200)]
		[ProducesResponseType(typeof(ApiError), 400)]
		public IActionResult EnumerateAllFilesForSlide(string pathOrUid)
		{
			try
			{
				if (AllowHeaderCORS(Request))
				{
					Response.Headers["Access-Control-Allow-Origin"] = "*";
				}

				var files = slideHelper.GetAllFilesForSlide(pathOrUid);

				return Ok(files.Select(f => f.Path).ToArray());
			}
			catch (ArgumentException e)
			{
				return BadRequest(new ApiError(ApiError.ErrorCode.InvalidArguments, e.Message));
			}
			catch (UnauthorizedAccessException)
			{
				return BadRequest(new ApiError(ApiError.ErrorCode.AccessDenied));
			}
			catch (FileNotFoundException e)
			{
				return BadRequest(new ApiError(ApiError.ErrorCode.ImageNotFound, e.Message));
			}
			catch (WsiException e)
			{
				return BadRequest(new ApiError(ApiError.ErrorCode.ImageNotReadable, e.Message));
			}
		}

		/// <summary>
		/// 
		/// # GetFingerprint
		/// 
		/// Generates a fingerprint of the slide.
		/// 
		/// Generates a fingerprint of the slide that one and only one slide will meet.
		/// Fingerprints are generated based on slide metadata.
		/// If, for whatever reason, a slide does not conform to the minimal metadata requirements,
		/// the fingerprint algorithm will take into account a series of parameters.
		///
		/// The UID parameter takes the form of `base64(RootDirectoryURI\RelativeImagePath)`.
		/// 
		/// E.g. `base64(WebSamples:/CMU-1/CMU-1.mrxs)`.
		/// 
		/// ## Response
		/// 
		/// API endpoint aliases:
		/// 
		/// * */api/rest/GetFingerprint*
		/// * */api/rest/GetFingerprint.js*
		/// * */api/json/GetFingerprint*
		/// * */api/json/GetFingerprint.js*
		/// 
		/// When all went well, a `200` response is returned that contains fingerprint as a payload. If not, a `400` response is returned.
		/// 
		/// ## Examples 
		/// 
		/// Gets the fingerprint image for the MRXS image `CMU-1.mrxs`:
		/// 
		/// /api/json/GetFingerprint.js?pathOrUid=WebSamples:/CMU-1/CMU-1.mrxs
		/// 
		/// Gets the related files fingerprint for one of the available “R&amp;D” images (UID based):
		/// 
		/// /api/json/GetFingerprint.js?pathOrUid=localhost:/Slides/20x/074-14_750_750_004286.tif
		/// 
		/// </summary>
		/// <param name="pathOrUid">Relative path to image or UID of image.</param>
		/// <returns>Fingerprint of the slide.</returns>
		[ProducesResponseType(typeof(string), 200)]
		[ProducesResponseType(typeof(ApiError), 400)]
		public IActionResult GetFingerprint(string pathOrUid)
		{
			try
			{
				var (wsi, _) = slideHelper.FetchWsiAndAccessor(pathOrUid);

				if (AllowHeaderCORS(Request))
				{
					Response.Headers["Access-Control-Allow-Origin"] = "*";
				}

				return Ok(wsi.GetFingerprint(false));
			}
			catch (FileNotFoundException e)
			{
				return BadRequest(new ApiError(ApiError.ErrorCode.ImageNotFound, e.Message));
			}
			catch (WsiException e)
			{
				return BadRequest(new ApiError(ApiError.ErrorCode.ImageNotReadable, e.Message));
			}
			catch (Exception e)
			{
				return BadRequest(new ApiError(ApiError.ErrorCode.Unknown, e.Message));
			}
		}

		#endregion Image pyramid API

		#region MyObsarix client API

		/// <summary>
		/// Determines whether or not there is a My Obsarix user connected to the browser
		/// </summary>
		/// <returns>
		/// `Ok` response with payload `true` or `false`
		/// </returns>
		[EnableCors("Public")]
		[HttpGet]
		[ActionName("IsConnectedMyObsarixUser")]
		[ApiExplorerSettings(IgnoreApi = true)]
		public IActionResult IsConnectedMyObsarixUser()
		{
			return Ok(User.Identity.IsAuthenticated);
		}

		/// <summary>
		/// Disconnects a myObsarix user
		/// </summary>
		[EnableCors("Public")]
		[HttpGet]
		[ActionName("SignoutMyObsarixUser")]
		[ApiExplorerSettings(IgnoreApi = true)]
		public async Task<IActionResult> SignoutMyObsarixUser()
		{
			await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);

			return Ok();
		}

		/// <summary>
		/// # ConnectedMyObsarixUser
		///
		///	Authenticates a user against the My Obsarix API using its access token
		///
		/// ## Response
		///
		///	When all went well, a `200` response is returned. If not, a status `400`, `401` or `500` response is returned.
		///
		///	## Examples
		///
		/// Authenticate a given access token:
		///
		/// `POST /api/json/ConnectedMyObsarixUser`
		///
		/// </summary>
		[EnableCors("Public")]
		[HttpPost]
		[ActionName("ConnectedMyObsarixUser")]
		[ApiExplorerSettings(IgnoreApi = true)]
		public async Task<IActionResult> ConnectedMyObsarixUser(MyObsarixConnectedRequest model)
		{
			// check input
			if (!ModelState.IsValid)
			{
				return BadRequest();
			}

			try
			{
				var resp = await MyObsarixClient.Authenticate(model.AccessToken);
				if (resp.Status != "success")
				{
					return Unauthorized();
				}

				var claims = new List<Claim>();
				var claimsIdentity = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme);
				await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, new ClaimsPrincipal(claimsIdentity));

				Log.ForContext("User-Agent", Request.Headers["User-Agent"].ToString())
				   .ForContext("api", "ConnectedMyObsarixUser")
					.Information("My Obsarix user connected: {fullName} ({email})", resp.FullName, resp.Email);

				return Ok();
			}
			catch (Exception)
			{
				return StatusCode(500);
			}
		}

		/// <summary>
		/// Determines whether or not there is a My Obsarix user connected to the browser
		/// that has an active paying plan
		/// </summary>
		/// <returns>
		/// `Ok` response with payload `true` or `false`
		/// </returns>
		[EnableCors("Public")]
		[HttpGet]
		[ActionName("IsPayingMyObsarixUser")]
		[ApiExplorerSettings(IgnoreApi = true)]
		public IActionResult IsPayingMyObsarixUser()
		{
			return Ok(true);
		}

		#endregion MyObsarix client API

		#region Anonymization API

		/// <summary>
		/// Anonymizes a slide file
		/// </summary>
		/// <returns>
		/// `Ok` response containing the path of the anonymized file
		/// </returns>
		[EnableCors("Public")]
		[HttpPost]
		[ActionName("Anonymize")]
		public async Task<IActionResult> Anonymize(AnonymizeSlideModel model)
		{
			// check input
			if (!ModelState.IsValid)
			{
				return BadRequest(ModelState);
			}

			var (wsi, accessor) = slideHelper.FetchWsiAndAccessor(model.Path);

			Anonymizer.Anonymize(accessor as StreamAccessor, wsi, model.KeepCopyOriginal);
			slideHelper.Release(model.Path);

			return Ok(model.Path);
		}

		#endregion

		private ImageInfo ImageInfo(string path)
		{
			var baseUrl = Request.Scheme + "://" + Request.Host.ToUriComponent();
			if (!baseUrl.EndsWith("/"))
			{
				baseUrl += "/";
			}

			var (wsi, _) = slideHelper.FetchWsiAndAccessor(path);
			var tilesize = appConfiguration.Tilesize;
			var result = new ImageInfo()
			{
				Filename = path,

				/* Hex value without 0x (skips the alpha value in ARGB) */
				BackgroundColor = wsi.BackgroundColor.ToArgb().ToString("x8").Substring(2, 6), // Color in Hex
				Height = wsi.Height,
				Width = wsi.Width,
				LastModified = wsi.GetLastModifiedDate(),
				MicrometresPerPixelX = wsi.MicrometresPerPixelX,
				MicrometresPerPixelY = wsi.MicrometresPerPixelY,
				MaxZoomLevel = wsi.GetNumberOfZoomLevels(tilesize),
				TileSize = tilesize,
				BaseUrl = baseUrl,
				PhysicalSize = wsi.PhysicalSize
			};

			var associatedTypes = wsi.GetAssociatedImageTypes();
			for (int i = 0; i < associatedTypes.Count; i++)
			{
				result.AssociatedImageTypes.Add(associatedTypes[i].ToString());
			}

			foreach (string key in wsi.MetaData.Keys)
			{
				result.MetaData.Add(new ImageInfo.Metadata() { Name = key, Value = wsi.MetaData[key] });
			}

			foreach (var timeFrame in wsi.TimeFrames)
			{
				var tf = new Models.TimeFrame() { TimeID = timeFrame.TimeID };
				foreach (var layer in timeFrame.Layers)
				{
					var l = new Models.ImageLayer() { LayerID = layer.LayerID };

					int index = 0;
					foreach (var channel in layer.Channels)
					{
						l.Channels.Add(new Models.Channel()
						{
							ChannelID = index++,
							Color = channel.Color.ToString("x8"),
							Name = channel.Name,
							ExposureTime = channel.ExposureTime,
							EmmissionWaveLength = channel.EmmissionWaveLength
						});
					}
					tf.Layers.Add(l);
				}

				result.TimeFrames.Add(tf);
			}

			// log image access (so it's easier to find patterns or problems - e.g. images on NAS drives)
			if (slideHelper.IsNetworkShare(path))
			{
				Log.ForContext("User-Agent", Request.Headers["User-Agent"].ToString())
				   .ForContext("api", "GetImageInfo")
				   .Information("Accessing network drive for image {path}", path);
			}

			if (IsConnectedToInternet())
			{
				Log.ForContext("User-Agent", Request.Headers["User-Agent"].ToString())
				   .ForContext("api", "GetImageInfo")
				   .Information("Getting image info for image {path}: {@info}", path, result);
			}
			else
			{
				Log.ForContext("User-Agent", Request.Headers["User-Agent"].ToString())
				   .ForContext("api", "GetImageInfo")
				   .Information("Getting image info (offline) for image {path}: {@info}", path, result);
			}

			return result;
		}

		private bool AllowHeaderCORS(HttpRequest req)
		{
			// #187: suppress 'Off Origin' message in console log
			if (req.Headers["User-Agent"].ToString().Contains("JavaFX/") &&
				(req.Headers["Origin"].ToString() == string.Empty || req.Headers["Origin"].ToString() == "jar:file://"))
			{
				return true;
			}

			return false;
		}

		private bool IsConnectedToInternet()
		{
			var host = "connectivity-check.example";

			using var ping = new Ping();

			try
			{
				var reply = ping.Send(host, 3000);
				if (reply.Status == IPStatus.Success)
				{ return true; }
			}
			catch { }

			return false;
		}
	}
}
