/*
 * Writes images from a shared ImageBuffer to disk on a background thread, through an IImageWriter
 * chosen by format name. It can also build a per-channel, per-view maximum Z projection and write
 * it through a second writer. StartSavingImages sets up the writers and starts the thread. The
 * thread asks the buffer for the next position to save, writes that image and then marks it saved
 * in the buffer. AbortSavingImages and WaitSavingComplete both block until the thread ends, and
 * the static Validate methods check settings without starting anything, returning null when valid
 * or an error message otherwise.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ImageIO.Models;
using ImageIO.Services.ImageProviders;
using ImageIO.Services.ImageWriters;
using ImageIO.Services.ImageWriters.Utilities;
using NLog;

namespace ImageIO.Services
{
	public class ImageSaver
	{
		private static readonly Logger Log = LogManager.GetCurrentClassLogger();

		private readonly ImageBuffer _imageBuffer;
		private Thread _writerThread;
		/// <summary>
		/// Read by the writer thread between images; it is true only while AbortSavingImages is
		/// running.
		/// </summary>
		private bool _abortSaving;
		private IImageWriter _imageWriter;
		private IImageWriter _maxProjectImageWriter;
		private bool _computeMaxProjection;

		public ImageSaver(ImageBuffer imageBuffer)
		{
			_imageBuffer = imageBuffer;
		}

		public void StartSavingImages(string experimentDirectory, string directory, string file, string format, string compression, bool project)
		{
			_computeMaxProjection = project;

			// A fresh writer per run, so each run has its own open files and plane counters.
			_imageWriter = ImageWriterUtils.GetWriter(format);
			_imageWriter.InitializeWriting(experimentDirectory, directory, file, compression, _imageBuffer.Metadata);

			_maxProjectImageWriter = null;
			if (project)
			{
				_maxProjectImageWriter = ImageWriterUtils.GetWriter(format);
				
				// The projection output holds one plane with no Z spacing, and its image type
				// makes the OME-TIFF writer put it in a folder with the max-projection suffix.
				var maxProjectMetadata = _imageBuffer.Metadata.SetPlanes(1).SetVoxelZSize(null).SetImageType(ImageType.MaximumProjectionZ);

				_maxProjectImageWriter.InitializeWriting(experimentDirectory, directory, file, compression, maxProjectMetadata);
			}

			// Writer setup above runs on the calling thread; only the writing itself runs on the
			// worker.
			_writerThread = new Thread(RunAndReport);
			_writerThread.Priority = ThreadPriority.Normal;
			_writerThread.Start();
		}

		public void AbortSavingImages()
		{
			// The worker checks the flag only between images, so the join waits for the image in
			// progress. The flag is cleared afterwards so the next run is not aborted at once.
			_abortSaving = true;
			if (_writerThread?.IsAlive == true)
				_writerThread.Join();
			_abortSaving = false;
		}

		public void WaitSavingComplete()
		{
			if (_writerThread?.IsAlive == true)
				_writerThread.Join();
		}

		public static string ValidateFormat(string format)
		{
			var imageWriter = ImageWriterUtils.GetWriter(format);

			if (imageWriter == null)
				return "Format '" + format + "' is not supported.";

			return null;
		}

		public static string ValidateDirectory(string format, string directory, string file)
		{
			if (ValidateFormat(format) != null)
				return "Format is not supported. Directory cannot be validated.";

			var imageWriter = ImageWriterUtils.GetWriter(format);
			return imageWriter.ValidateDirectory(directory, file);
		}

		public static string ValidateFile(string format, string file, string directory)
		{
			if (ValidateFormat(format) != null)
				return "Format is not supported. File cannot be validated.";

			var imageWriter = ImageWriterUtils.GetWriter(format);
			return imageWriter.ValidateFile(file, directory);
		}

		public static string ValidateCompression(string format, string compression)
		{
			if (ValidateFormat(format) != null)
				return "Format is not supported. Compression cannot be validated.";

			var imageWriter = ImageWriterUtils.GetWriter(format);
			return imageWriter.ValidateCompression(compression);
		}

		public static string ValidateProject(string format, bool project)
		{
			if (ValidateFormat(format) != null)
				return "Format is not supported. Projection cannot be validated.";

			var imageWriter = ImageWriterUtils.GetWriter(format);
			return imageWriter.ValidateProject(project);
		}

		/// <summary>
		/// Exceptions on the worker thread are logged here and not passed on, so a caller of
		/// WaitSavingComplete gets a normal return even after a failure.
		/// </summary>
		private void RunAndReport()
		{
			try
			{
				Run();
			}
			catch (Exception e)
			{
				Log.Error(e, "Image saver failed.");
			}
		}

		private void Run()
		{
			// Bytes per plane, e.g. 2048 x 2048 x 2 = 8388608; it is also the size of each
			// projection buffer.
			var length = _imageBuffer.Metadata.ImageSize.Width * _imageBuffer.Metadata.ImageSize.Height * _imageBuffer.Metadata.ImageSize.BytesPerPixel;
			var maxProjections = new Dictionary<Tuple<int, int>, byte[]>();
			string result;

			try
			{
				// GetNextToSave may return null when nothing is ready, in which case the loop
				// simply checks again.
				while (!_imageBuffer.HasSavedAllImages() && !_abortSaving)
				{
					var c = _imageBuffer.GetNextToSave();
					if (c != null)
					{
						byte[] image;
						if (!_imageBuffer.GetChannelAt(c, out image))
							throw new Exception("Image saver could not find data in buffer.");

						result = _imageWriter.WriteImage(image, c, length);
						if (result != null)
							throw new Exception(result);
						// Marked saved only after the writer has reported success.
						_imageBuffer.SetSave(c);

						if (_computeMaxProjection)
						{
							// One running maximum per channel and view pair; a new zeroed buffer
							// makes the first image its own maximum.
							var key = Tuple.Create(c.Channel.Value, c.View);
							if (!maxProjections.ContainsKey(key))
								maxProjections[key] = new byte[length];
							ImageFunctions.MaxProjectImage(maxProjections[key], image, _imageBuffer.Metadata.ImageSize.Width, _imageBuffer.Metadata.ImageSize.Height, _imageBuffer.Metadata.ImageSize.BytesPerPixel);
						}
					}
				}
			}
			finally
			{
				// Placed in finally so the stack files are closed even when writing throws or the
				// loop is aborted.
				result = _imageWriter.FinalizeWriting();
				if (result != null)
					throw new Exception(result);
			}

			// Projections are written only after the whole stack ran without abort, since each one
			// needs every plane of the stack.
			if (_computeMaxProjection && !_abortSaving)
			{
				try
				{
					foreach (var key in maxProjections.Keys)
					{
						if (_abortSaving)
							return;

						var channel = key.Item1;
						var view = key.Item2;

						// The projection is saved as plane 1 with the MaximumProjectionZ type,
						// with time point, settings, position and tile taken from the buffer
						// metadata.
						var maxPosition = new DatasetPosition(_imageBuffer.Metadata.TimePoint, _imageBuffer.Metadata.SettingsProfile, _imageBuffer.Metadata.Position, _imageBuffer.Metadata.TileId, 1, view, channel, ImageType.MaximumProjectionZ);

						result = _maxProjectImageWriter.WriteImage(maxProjections[key], maxPosition, length);
						if (result != null)
							throw new Exception(result);
						_imageBuffer.SetSave(maxPosition);
					}
				}
				finally
				{
					result = _maxProjectImageWriter.FinalizeWriting();
					if (result != null)
						throw new Exception(result);
				}
			}
		}
	}
}
