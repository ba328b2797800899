namespace GalnoRel.App.Editor;

using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using GalnoRel.Printing.Video;

/// <summary>
/// Decodes each photo at most once and keeps it for the next preview.
/// </summary>
/// <remarks>
/// The budget is what those decoded photos come to, measured by their own area times four bytes rather
/// than guessed, because a portrait frame is not the same size as a landscape one. The least recently
/// used one goes first when a new one pushes past it. Keyed by the file's full path, length and both
/// times, so a photo taken or exported again under the same name decodes again instead of showing an
/// older one.
/// </remarks>
internal sealed class ArtworkCache
{
	private readonly long _budgetBytes;

	private readonly LinkedList<(Key key, BitmapSource bitmap, long bytes)> _recent = new();
	private readonly Dictionary<Key, LinkedListNode<(Key key, BitmapSource bitmap, long bytes)>> _index = new();

	private long _bytes;

	public ArtworkCache(long budgetBytes = 128L * 1024 * 1024)
		=> _budgetBytes = budgetBytes;

	/// <summary>The photos currently kept, for telling a cache that keeps handing out fresh copies from
	/// one that keeps the same ones.</summary>
	public int Count
		=> _index.Count;

	/// <summary>The decoded photo at <paramref name="path"/>.</summary>
	public BitmapImage Load(string path)
	{
		var info = new FileInfo(path);
		var key = new Key(info.FullName, info.Length, info.LastWriteTimeUtc, info.CreationTimeUtc);

		if (_index.TryGetValue(key, out var node))
		{
			_recent.Remove(node);
			_recent.AddFirst(node);

			return (BitmapImage)node.Value.bitmap;
		}

		var bitmap = new BitmapImage();
		bitmap.BeginInit();
		// Decodes now and lets go of the file, so it can be overwritten or deleted while the
		// preview shows.
		bitmap.CacheOption = BitmapCacheOption.OnLoad;
		// Skips WPF's own URI-keyed cache, which could hand back an older decode of a file
		// rewritten under the same path.
		bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
		bitmap.UriSource = new Uri(info.FullName, UriKind.Absolute);
		bitmap.EndInit();
		bitmap.Freeze();

		Remember(key, bitmap);

		return bitmap;
	}

	/// <summary>The first frame of a recorded video of this visit, read once and kept like a photo of
	/// it, or <c>null</c> where the reader could not make one of it.</summary>
	/// <remarks>
	/// Keyed by the same path, length and both times as a photo, so a recording made again under a
	/// name already seen reads back fresh, and decoded once for a long list of them.
	///
	/// The frame is laid out as BGR32, the way the reader fills it.
	/// </remarks>
	public BitmapSource LoadVideoFrame(string path)
	{
		var info = new FileInfo(path);
		var key = new Key(info.FullName, info.Length, info.LastWriteTimeUtc, info.CreationTimeUtc);

		if (_index.TryGetValue(key, out var node))
		{
			_recent.Remove(node);
			_recent.AddFirst(node);

			return node.Value.bitmap;
		}

		var frame = VideoFrameReader.TryReadFirstFrame(info.FullName);
		// A failed read is not kept, so the next call tries the file again.
		if (frame == null)
			return null;

		var bitmap = System.Windows.Media.Imaging.BitmapSource.Create(
			 frame.Width,
			 frame.Height,
			 96, 96,
			 System.Windows.Media.PixelFormats.Bgr32,
			 null,
			 frame.Pixels,
			 frame.Stride);

		bitmap.Freeze();

		Remember(key, bitmap);

		return bitmap;
	}

	private void Remember(Key key, BitmapSource bitmap)
	{
		// The cast to long comes before the multiply so large frames cannot overflow int. A 6000 ×
		// 4000 photo counts 96,000,000 bytes against the default 134,217,728.
		long bytes = (long)bitmap.PixelWidth * bitmap.PixelHeight * 4L;
		
		_index[key] = _recent.AddFirst((key, bitmap, bytes));
		_bytes += bytes;

		// The newest entry always stays, even when it alone is over the budget, so the photo just
		// returned is never dropped from the cache on the call that loaded it.
		while (_bytes > _budgetBytes && _recent.Count > 1)
		{
			var last = _recent.Last!;
			_recent.RemoveLast();
			_index.Remove(last.Value.key);
			_bytes -= last.Value.bytes;
		}
	}

	/// <summary>Drops every kept photo, for when the session's artwork moved on to one a filter was
	/// applied to and the burst as first taken no longer matters.</summary>
	public void Clear()
	{
		_recent.Clear();
		_index.Clear();
		_bytes = 0;
	}

	private readonly record struct Key(string FullPath, long Length, DateTime LastWriteUtc, DateTime CreationUtc);
}
