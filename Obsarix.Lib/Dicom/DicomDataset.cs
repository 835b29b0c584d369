using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Obsarix.Lib.IO;
using Obsarix.Lib.Wsi;

//https://www.dicomlibrary.com/dicom/dicom-tags/
namespace Obsarix.Lib.Dicom
{
	public class DicomDataset
	{
		DataItem root;

		/// <summary>
		/// Combined List of ColorLookupTableChannels in all the directories.
		/// </summary>
		public List<ColorLookupTableChannel> Channels { get; protected set; }

		/// <summary>
		/// Collection of z-offsets listed in all the directories.
		/// </summary>
		public double[] ZOffsets { get; protected set; }

		//worldspace size of one pixel at the highest resolution
		double slideUnitsPerPixel;

		/// <summary>
		/// Width in pixels
		/// </summary>
		public int Width { get; protected set; }

		/// <summary>
		/// Height in pixels
		/// </summary>
		public int Height { get; protected set; }

		/// <summary>
		/// Pixel size in µm/pixel
		/// </summary>
		public double MicrometresPerPixelX { get; protected set; }

		/// <summary>
		/// Pixel size in µm/pixel
		/// </summary>
		public double MicrometresPerPixelY { get; protected set; }

		/// <summary>
		/// List with DicomDirectories
		/// </summary>
		public List<DicomDirectory> Directories { get; protected set; }

		/// <summary>
		/// Compression of the dataset
		/// </summary>
		public DicomCompression Compression
		{
			get
			{
				return root.Compression;
			}
		}

		/// <summary>
		/// If dataset has a Label (in any of the directories)
		/// </summary>
		public bool HasLabel
		{
			get
			{
				return Directories.Any(directory => directory.Label != null);
			}
		}

		StreamAccessor imageAccessor;

		/// <summary>
		/// Constructor/
		/// </summary>
		/// <param name="imageAccessor"></param>
		public DicomDataset(StreamAccessor imageAccessor)
		{
			this.imageAccessor = imageAccessor;

			// We're opening the root.
			using (var stream = imageAccessor.OpenRead(imageAccessor.Filename))
			using (var reader = new BinaryReader(stream))
			{
				root = new DataItem(reader, true, -1);

				Directories = new List<DicomDirectory>();

				var directoryRecordSequence = root.FindSequences(DataElement.ElementTag.DirectoryRecordSequence).FirstOrDefault();

				//no directory record sequence
                if (directoryRecordSequence == null)
                {
					//STI-130: no DirectoryRecordSequence. This is true for native BIF and not for SVS
					//grab the series instance UID and read through the directory (in the same folder as the BIF) to find the relevant Data Items
					//The data items are MetaData Sequence, which can be subset of the full tiles and might be in their own directory
					// Future optimization is to use the directory structure established from the parent item as would be done
					// if there were an actual DirectoryRecordSequence.

					var series = root.FindElements(DataElement.ElementTag.SeriesInstanceUid).FirstOrDefault()?.GetString();

					// Without a series there are no directories to look for.
					if (!String.IsNullOrEmpty(series))
                    {
						SearchAndAdd(series);
                    }
				}
				else
				{
					// i is advanced inside the body. A PATIENT record starts a run of directly
					// following STUDY records, and each run becomes one directory.
					for (var i = 0; i < directoryRecordSequence.Count;)
					{
						var item = directoryRecordSequence[i];

						var itemType = item.FindElements(DataElement.ElementTag.DirectoryRecordType).FirstOrDefault();

						if (itemType != null && itemType.GetString() == "PATIENT")
						{
							++i;

							var files = new List<string>();

							// A record that is not STUDY ends the run without being consumed, so
							// the outer loop examines it next.
							for (; i < directoryRecordSequence.Count; ++i)
							{
								item = directoryRecordSequence[i];

								var studyType = item.FindElements(DataElement.ElementTag.DirectoryRecordType).FirstOrDefault();

								if (studyType != null && studyType.GetString() == "STUDY")
								{
									// First() throws when a STUDY record has no ReferenceFileID.
									var fileAsString = Path.Combine(new[] { Path.GetDirectoryName(imageAccessor.Filename) }.Concat(item.FindElements(DataElement.ElementTag.ReferenceFileID).First().GetString().Split('\\')).ToArray());

									// Only files that resolve inside the root file's folder and
									// exist are kept. If none remain, this PATIENT adds no
									// directory.
									if (IsInsideFolder(Path.GetDirectoryName(imageAccessor.Filename), fileAsString) && imageAccessor.FileExists(fileAsString))
										files.Add(fileAsString);
								}
								else
									break;
							}

							if (files.Count > 0)
								Directories.Add(new DicomDirectory(imageAccessor, files));
						}
						else
						{
							++i;
							continue;
						}
					}
				}
			}

			//barf
			if (Directories.Count == 0)
				throw new DicomException("Dataset doesn't contain DICOM directories");

            {
				//order all directories from largest magnification to smallest
				this.Directories = this.Directories.OrderByDescending(q => q.WidthInSlide).ToList();

				//assume the pyramid start with the largest magnification
				var smallest = this.Directories[this.Directories.Count - 1];
				// After the descending sort the last directory has the smallest slide width, and
				// its pixel size becomes the common grid for the whole slide. For example, a
				// WidthInSlide of 20 over a Width of 40000 gives 0.0005 slide units per pixel.
				this.slideUnitsPerPixel = smallest.WidthInSlide / smallest.Width;

				//and stored the biggest image and its properties
				var largest = this.Directories[0];
				// Slide size in pixels of that common grid. For example, a largest WidthInSlide of
				// 25 at 0.0005 units per pixel gives 50000 pixels.
				this.Width = Convert.ToInt32(largest.WidthInSlide / this.slideUnitsPerPixel);
				this.Height = Convert.ToInt32(largest.HeightInSlide / this.slideUnitsPerPixel);

				// Slide units times 1000 are taken as µm, so 0.0005 units per pixel gives 0.5 µm
				// per pixel.
				this.MicrometresPerPixelX = smallest.WidthInSlide * 1000.0 / smallest.Width;
				this.MicrometresPerPixelY = smallest.HeightInSlide * 1000.0 / smallest.Height;

				// reorganize data for easier indexing/access
				this.Channels = new List<ColorLookupTableChannel>();

				//calculate offsets
				foreach (var dir in this.Directories)
				{
					// With a single directory its offsets are zero, so its slide offset elements
					// are ignored.
					if (Directories.Count == 1)
					{
						//there is only 1 directory, so no offset here
						dir.XOffset = 0;
						dir.YOffset = 0;
					}
                    else
					{
						//there are multiple directories, and a region can fall between one
						//so we provide an offset that can later be compared against a region's definition
						//this is done by looking at the values in the Slide Offset element
						dir.XOffset = Convert.ToInt32((largest.XOffsetInSlide - dir.XOffsetInSlide) / this.slideUnitsPerPixel);
						dir.YOffset = Convert.ToInt32(dir.YOffsetInSlide / this.slideUnitsPerPixel);
                    }

					if (dir.Channels != null)
                    {
						foreach (var channel in dir.Channels)
						{
							// find if we already have this channel (by name)
							if (Channels.Where(c => c.Name == channel.Name).Count() == 0)
							{
								Channels.Add(channel);
							}
						}
					}
				}

				// extract z-slices
				ZOffsets = Directories.SelectMany(d => d.ZOffsets).Distinct().ToArray();
			}
		}

		async public Task<System.Drawing.Bitmap> ReadRegion(ChannelRenderOption[] channels, double zOffset, long x, long y, long width, long height, double scale)
		{
			// Math.Max keeps the bitmap at least 1×1 when width or height times scale rounds to
			// zero.
			var img = new System.Drawing.Bitmap(Math.Max(Convert.ToInt32(width * scale), 1), Math.Max(Convert.ToInt32(height * scale), 1));

			// Every intersecting directory writes into this one locked buffer, so UnlockBits must
			// come only after all reads have finished.
			var data = img.LockBits(new Rectangle(0, 0, img.Width, img.Height), ImageLockMode.WriteOnly, img.PixelFormat);

			// The long coordinates are truncated to int here.
			Rectangle regionRectangle = new Rectangle((int)x, (int)y, (int)width, (int)height);

			foreach (var directory in Directories)
			{
				//dicom can have multiple directories with overlapping regions
				//calculate which regions intersect with our target region
				double directoryUnitsPerPixel = directory.WidthInSlide / directory.Width;
				// Ratio of the common grid's pixel size to this directory's pixel size, which is 1
				// for the directory that defines the grid.
				double gridToDirectoryScale = (this.slideUnitsPerPixel / directoryUnitsPerPixel);

				// Directory bounds are expressed in common-grid pixels so they can be compared
				// with the requested region.
				Rectangle subRegionRectangle = new Rectangle(directory.XOffset, directory.YOffset, Convert.ToInt32(directory.WidthInSlide / this.slideUnitsPerPixel), Convert.ToInt32(directory.HeightInSlide / this.slideUnitsPerPixel));

                if (regionRectangle.IntersectsWith(subRegionRectangle))
				{
					//calculate intersecting region
					var intersect = regionRectangle;
					intersect.Intersect(subRegionRectangle);

					//and, using the calculated intersecting region, calculate the visible part (source)
					int sourceX = (regionRectangle.X < subRegionRectangle.X) ? subRegionRectangle.X - regionRectangle.X : 0;
					int sourceY = (regionRectangle.Y < subRegionRectangle.Y) ? subRegionRectangle.Y - regionRectangle.Y : 0;
					// where the region starts within the directory
					int directoryX = (regionRectangle.X < subRegionRectangle.X) ? 0 : intersect.X - subRegionRectangle.X;
					int directoryY = (regionRectangle.Y < subRegionRectangle.Y) ? 0 : intersect.Y - subRegionRectangle.Y;

					await directory.ReadRegion(data, channels, zOffset, Convert.ToInt32(sourceX * scale), Convert.ToInt32(sourceY * scale), Convert.ToInt32(directoryX * gridToDirectoryScale),
						Convert.ToInt32(directoryY * gridToDirectoryScale), Convert.ToInt32(intersect.Width * gridToDirectoryScale), Convert.ToInt32(intersect.Height * gridToDirectoryScale), scale / gridToDirectoryScale);
				}
			}

			img.UnlockBits(data);

			return img;
		}

		async public Task<Bitmap> ReadLabel()
		{
			// Only the first directory carrying a label is used. Null is returned when none has
			// one.
			var directory = Directories.Where(d => d.Label != null).FirstOrDefault();

			if (directory == null)
				return null;

			var img = new System.Drawing.Bitmap(directory.Label.Width, directory.Label.Height);

			var data = img.LockBits(new Rectangle(0, 0, img.Width, img.Height), ImageLockMode.WriteOnly, img.PixelFormat);

			await directory.Label.ReadRegion(data, null, 0, 0, 0, 0, directory.Label.Width, directory.Label.Height, directory.Label.Width, directory.Label.Height);

			img.UnlockBits(data);

			return img;
		}

		private static bool IsInsideFolder(string folder, string path)
		{
			// An empty folder resolves to the current directory.
			var baseFull = Path.GetFullPath(String.IsNullOrEmpty(folder) ? "." : folder);
			// The trailing separator stops a sibling folder that shares the prefix from matching.
			if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
				baseFull += Path.DirectorySeparatorChar;

			var full = Path.GetFullPath(path);
			return full.StartsWith(baseFull, StringComparison.Ordinal);
		}

		void SearchAndAdd(string series)
		{
			var dir = Path.GetDirectoryName(imageAccessor.Filename);
			// Every subfolder of the root's folder is searched.
			var allFiles = imageAccessor.EnumerateFiles(dir, SearchOption.AllDirectories);
			if (allFiles == null || allFiles.Length == 0)
				return;

			// Only files with a .tif or .dcm extension, in any letter case, are candidates.
			var candidateFiles = allFiles.Where(file => file.EndsWith(".tif", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".dcm", StringComparison.OrdinalIgnoreCase));
			var found = new List<string>();

			foreach (var file in candidateFiles)
			{
				// Files that cannot be opened or parsed are skipped silently.
				try
				{
					using (var stream = imageAccessor.OpenRead(file))
					using (var reader = new BinaryReader(stream))
					{
						var dataItem = new DataItem(reader, true, -1);

						var fileSeries = dataItem.FindElements(DataElement.ElementTag.SeriesInstanceUid).FirstOrDefault()?.GetString();

						// Series UIDs are compared ignoring case.
						if (!String.IsNullOrEmpty(fileSeries) && fileSeries.Equals(series, StringComparison.OrdinalIgnoreCase))
							found.Add(file);
					}
				}
				catch
				{

				}
			}

            if (found.Count > 0)
            {
				// All matching files form a single directory.
				Directories.Add(new DicomDirectory(imageAccessor, found));
            }
		}
	}
}
