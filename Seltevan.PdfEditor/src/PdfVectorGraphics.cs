namespace Seltevan.PdfEditor;

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Seltevan.PdfEditor.Licensing;

/// <summary>
/// Extract / replace vector-graphic clusters — multi-path artwork like UI icons and logos
/// (drawn as vector paths, not as a single embedded image) — on any PDF.
/// </summary>
/// <remarks>
/// The use case: swapping a small vector icon on PDFs, with the same image everywhere or a
/// different image per graphic.
///
/// <para><b>Find</b> groups the drawn shapes near each other into clusters and reports each one
/// with its bounds, pages, colours and a thumbnail rendered from its paths.</para>
///
/// <para><b>Replace</b> paints one image into a cluster's bounding box and erases the cluster's
/// drawing. A cluster that cannot be replaced is reported in
/// <see cref="PdfVectorGraphicsReplaceResult.Warnings"/>.</para>
/// </remarks>
public static class PdfVectorGraphics
{
	/// <summary>
	/// Detects the vector graphics in a PDF file: multi-path drawings — icons, logos, diagrams —
	/// as opposed to text or single embedded images. Pass an index from this list to
	/// <see cref="Replace(string, string, IEnumerable{PdfVectorGraphicReplacement}, PdfVectorGraphicReplaceOptions?)"/>.
	/// </summary>
	public static IReadOnlyList<PdfVectorGraphicInfo> Find(string path, PdfVectorGraphicsFindOptions? options = null)
	{
		LicenseGuard.EnsureInitialized();

		if (string.IsNullOrEmpty(path))
		{
			throw new ArgumentNullException(nameof(path));
		}

		// The whole file is read into memory before the licence page limit is checked, since the
		// page count is only known after parsing.
		return FindCore(File.ReadAllBytes(path), options, CancellationToken.None);
	}

	/// <summary>See <see cref="Find(string, PdfVectorGraphicsFindOptions?)"/>.</summary>
	public static IReadOnlyList<PdfVectorGraphicInfo> Find(byte[] data, PdfVectorGraphicsFindOptions? options = null)
	{
		LicenseGuard.EnsureInitialized();
		return FindCore(data, options, CancellationToken.None);
	}

	/// <summary>See <see cref="Find(string, PdfVectorGraphicsFindOptions?)"/>.</summary>
	public static IReadOnlyList<PdfVectorGraphicInfo> Find(Stream input, PdfVectorGraphicsFindOptions? options = null)
	{
		LicenseGuard.EnsureInitialized();
		return FindCore(ReadAll(input), options, CancellationToken.None);
	}

	/// <summary>Cancellable counterpart of <see cref="Find(string, PdfVectorGraphicsFindOptions?)"/></summary>
	public static Task<IReadOnlyList<PdfVectorGraphicInfo>> FindAsync(
		string path,
		PdfVectorGraphicsFindOptions? options = null,
		CancellationToken cancellationToken = default)
	{
		LicenseGuard.EnsureInitialized();

		if (string.IsNullOrEmpty(path)) throw new ArgumentNullException(nameof(path));

		// Reading the file happens inside the task, so I/O errors surface through the returned
		// task rather than being thrown here; the argument check above still throws synchronously.
		return Task.Run<IReadOnlyList<PdfVectorGraphicInfo>>(
			() => FindCore(File.ReadAllBytes(path), options, cancellationToken), cancellationToken);
	}

	/// <summary>Cancellable counterpart of <see cref="Find(byte[], PdfVectorGraphicsFindOptions?)"/></summary>
	public static Task<IReadOnlyList<PdfVectorGraphicInfo>> FindAsync(
		byte[] data,
		PdfVectorGraphicsFindOptions? options = null,
		CancellationToken cancellationToken = default)
	{
		LicenseGuard.EnsureInitialized();

		return Task.Run(
			() => FindCore(data, options, cancellationToken),
			cancellationToken);
	}

	/// <summary>Cancellable counterpart of <see cref="Find(Stream, PdfVectorGraphicsFindOptions?)"/></summary>
	public static Task<IReadOnlyList<PdfVectorGraphicInfo>> FindAsync(
		Stream input,
		PdfVectorGraphicsFindOptions? options = null,
		CancellationToken cancellationToken = default)
	{
		LicenseGuard.EnsureInitialized();

		// The stream is drained on the calling thread before the task starts, so the caller may
		// dispose the stream as soon as this returns, and a read failure is thrown directly
		// instead of through the task.
		var data = ReadAll(input);

		return Task.Run(
			() => FindCore(data, options, cancellationToken),
			cancellationToken);
	}

	// -----------------------------------------------------------------------------------------
	// Replace
	// -----------------------------------------------------------------------------------------

	/// <summary>Replaces the selected vector icons in a PDF file and writes the result.</summary>
	/// <remarks>
	/// The image is fitted into the graphic's box according to
	/// <see cref="PdfVectorGraphicReplaceOptions.ScaleMode"/>, or the per-graphic
	/// <see cref="PdfVectorGraphicReplacement.ScaleMode"/> when set.
	/// </remarks>
	/// <param name="inputPath">The PDF file to edit.</param>
	/// <param name="outputPath">Where to write the modified PDF.</param>
	/// <param name="replacements">
	/// One entry per <see cref="PdfVectorGraphicInfo"/> from <see cref="Find(string, PdfVectorGraphicsFindOptions?)"/> — pass a subset to leave the
	/// rest alone. An empty list leaves the PDF unchanged.
	/// </param>
	/// <param name="options">
	/// Tuning and toggles. See <see cref="PdfVectorGraphicReplaceOptions"/> for all of them.
	/// </param>
	/// <returns>A report, including <see cref="PdfVectorGraphicsReplaceResult.Warnings"/> for any icon that could not be replaced.</returns>
	public static PdfVectorGraphicsReplaceResult Replace(
		string inputPath,
		string outputPath,
		IEnumerable<PdfVectorGraphicReplacement> replacements,
		PdfVectorGraphicReplaceOptions? options = null)
	{
		LicenseGuard.EnsureInitialized();

		if (string.IsNullOrEmpty(inputPath)) throw new ArgumentNullException(nameof(inputPath));
		if (string.IsNullOrEmpty(outputPath)) throw new ArgumentNullException(nameof(outputPath));

		// Nothing is written if ReplaceCore throws, so an existing output file is left untouched
		// on failure.
		var output = ReplaceCore(File.ReadAllBytes(inputPath), replacements, options, out var result,
			CancellationToken.None);

		File.WriteAllBytes(outputPath, output);
		return result;
	}

	/// <summary>See <see cref="Replace(string, string, IEnumerable{PdfVectorGraphicReplacement}, PdfVectorGraphicReplaceOptions?)"/>.</summary>
	public static byte[] Replace(
		byte[] data,
		IEnumerable<PdfVectorGraphicReplacement> replacements,
		PdfVectorGraphicReplaceOptions? options = null)
		=> Replace(data, replacements, options, out _);

	/// <summary>
	/// Byte-array counterpart that also returns the report.
	/// </summary>
	public static byte[] Replace(
		byte[] data,
		IEnumerable<PdfVectorGraphicReplacement> replacements,
		PdfVectorGraphicReplaceOptions? options,
		out PdfVectorGraphicsReplaceResult result)
	{
		LicenseGuard.EnsureInitialized();
		return ReplaceCore(data, replacements, options, out result, CancellationToken.None);
	}

	/// <summary>Stream-based counterpart for server-side pipelines.</summary>
	public static PdfVectorGraphicsReplaceResult Replace(
		Stream input,
		Stream output,
		IEnumerable<PdfVectorGraphicReplacement> replacements,
		PdfVectorGraphicReplaceOptions? options = null)
	{
		LicenseGuard.EnsureInitialized();
		if (output == null) throw new ArgumentNullException(nameof(output));

		var data = ReadAll(input);
		var bytes = ReplaceCore(data, replacements, options, out var result, CancellationToken.None);
		// The output stream is neither flushed, rewound nor disposed here; that stays with the
		// caller.
		output.Write(bytes, 0, bytes.Length);
		return result;
	}

	/// <summary>Cancellable counterpart of <see cref="Replace(string, string, IEnumerable{PdfVectorGraphicReplacement}, PdfVectorGraphicReplaceOptions?)"/>.</summary>
	public static Task<PdfVectorGraphicsReplaceResult> ReplaceAsync(
		string inputPath,
		string outputPath,
		IEnumerable<PdfVectorGraphicReplacement> replacements,
		PdfVectorGraphicReplaceOptions? options = null,
		CancellationToken cancellationToken = default)
	{
		LicenseGuard.EnsureInitialized();

		if (string.IsNullOrEmpty(inputPath)) throw new ArgumentNullException(nameof(inputPath));
		if (string.IsNullOrEmpty(outputPath)) throw new ArgumentNullException(nameof(outputPath));

		return Task.Run(() =>
		{
			var output = ReplaceCore(File.ReadAllBytes(inputPath), replacements, options, out var result,
				cancellationToken);

			// A cancellation that arrives after the engine finished but before the write still
			// prevents the output file from being created or overwritten.
			cancellationToken.ThrowIfCancellationRequested();
			File.WriteAllBytes(outputPath, output);
			return result;
		}, cancellationToken);
	}

	/// <summary>Cancellable counterpart of <see cref="Replace(byte[], IEnumerable{PdfVectorGraphicReplacement}, PdfVectorGraphicReplaceOptions?)"/>.</summary>
	public static Task<byte[]> ReplaceAsync(
		byte[] data,
		IEnumerable<PdfVectorGraphicReplacement> replacements,
		PdfVectorGraphicReplaceOptions? options = null,
		CancellationToken cancellationToken = default)
	{
		LicenseGuard.EnsureInitialized();

		return Task.Run(
			() => ReplaceCore(data, replacements, options, out _, cancellationToken),
			cancellationToken);
	}

	// -----------------------------------------------------------------------------------------
	// The common case: "replace EVERY vector graphic in this PDF with ONE image"
	// -----------------------------------------------------------------------------------------

	/// <summary>
	/// Replaces the vector graphics in a PDF file with <paramref name="replacementImage"/> and writes the result.
	/// </summary>
	/// <remarks>
	/// This is the call for the typical icon-swap: the same replacement image goes everywhere.
	///
	/// <para>With <paramref name="graphicIndices"/> only the graphics at those indices — as listed by
	/// <see cref="Find(string, PdfVectorGraphicsFindOptions?)"/> — are touched; otherwise all of them.</para>
	///
	/// <para>To give <b>each</b> graphic its own image, use the <see cref="PdfVectorGraphicReplacement"/> overload
	/// of <see cref="Replace(string, string, IEnumerable{PdfVectorGraphicReplacement}, PdfVectorGraphicReplaceOptions?)"/> instead.</para>
	/// </remarks>
	public static PdfVectorGraphicsReplaceResult ReplaceAll(
		string inputPath,
		string outputPath,
		byte[] replacementImage,
		int[]? graphicIndices = null,
		PdfVectorGraphicReplaceOptions? options = null)
	{
		LicenseGuard.EnsureInitialized();

		if (string.IsNullOrEmpty(inputPath)) throw new ArgumentNullException(nameof(inputPath));
		if (string.IsNullOrEmpty(outputPath)) throw new ArgumentNullException(nameof(outputPath));

		var output = ReplaceAllCore(File.ReadAllBytes(inputPath), replacementImage, graphicIndices,
			options, out var result, CancellationToken.None);

		File.WriteAllBytes(outputPath, output);
		return result;
	}

	/// <summary>See <see cref="ReplaceAll(string, string, byte[], int[]?, PdfVectorGraphicReplaceOptions?)"/>.</summary>
	public static byte[] ReplaceAll(
		byte[] data,
		byte[] replacementImage,
		int[]? graphicIndices = null,
		PdfVectorGraphicReplaceOptions? options = null)
		=> ReplaceAll(data, replacementImage, graphicIndices, options, out _);

	/// <summary>
	/// Byte-array counterpart that also returns the report.
	/// </summary>
	public static byte[] ReplaceAll(
		byte[] data,
		byte[] replacementImage,
		int[]? graphicIndices,
		PdfVectorGraphicReplaceOptions? options,
		out PdfVectorGraphicsReplaceResult result)
	{
		LicenseGuard.EnsureInitialized();

		return ReplaceAllCore(data, replacementImage, graphicIndices, options, out result, CancellationToken.None);
	}

	/// <summary>Stream-based counterpart for server-side pipelines.</summary>
	public static PdfVectorGraphicsReplaceResult ReplaceAll(
		Stream input,
		Stream output,
		byte[] replacementImage,
		int[]? graphicIndices = null,
		PdfVectorGraphicReplaceOptions? options = null)
	{
		LicenseGuard.EnsureInitialized();
		if (output == null) throw new ArgumentNullException(nameof(output));

		var data = ReadAll(input);
		var bytes = ReplaceAllCore(data, replacementImage, graphicIndices, options, out var result,
			CancellationToken.None);
		output.Write(bytes, 0, bytes.Length);
		return result;
	}

	/// <summary>Cancellable counterpart of <see cref="ReplaceAll(string, string, byte[], int[]?, PdfVectorGraphicReplaceOptions?)"/>.</summary>
	public static Task<PdfVectorGraphicsReplaceResult> ReplaceAllAsync(
		string inputPath,
		string outputPath,
		byte[] replacementImage,
		int[]? graphicIndices = null,
		PdfVectorGraphicReplaceOptions? options = null,
		CancellationToken cancellationToken = default)
	{
		LicenseGuard.EnsureInitialized();

		if (string.IsNullOrEmpty(inputPath)) throw new ArgumentNullException(nameof(inputPath));
		if (string.IsNullOrEmpty(outputPath)) throw new ArgumentNullException(nameof(outputPath));

		return Task.Run(() =>
		{
			var output = ReplaceAllCore(File.ReadAllBytes(inputPath), replacementImage, graphicIndices,
				options, out var result, cancellationToken);

			cancellationToken.ThrowIfCancellationRequested();
			File.WriteAllBytes(outputPath, output);
			return result;
		}, cancellationToken);
	}

	/// <summary>Cancellable counterpart of <see cref="ReplaceAll(byte[], byte[], int[]?, PdfVectorGraphicReplaceOptions?)"/>.</summary>
	public static Task<byte[]> ReplaceAllAsync(
		byte[] data,
		byte[] replacementImage,
		int[]? graphicIndices = null,
		PdfVectorGraphicReplaceOptions? options = null,
		CancellationToken cancellationToken = default)
	{
		LicenseGuard.EnsureInitialized();

		return Task.Run(
			() => ReplaceAllCore(data, replacementImage, graphicIndices, options, out _, cancellationToken),
			cancellationToken);
	}

	// -----------------------------------------------------------------------------------------
	// Cores
	// -----------------------------------------------------------------------------------------

	static IReadOnlyList<PdfVectorGraphicInfo> FindCore(
		byte[] data,
		PdfVectorGraphicsFindOptions? options,
		CancellationToken cancellationToken)
		=> FindCore(data, options, true, cancellationToken);

	/// <summary>
	/// The public Find paths always request thumbnails; only ReplaceAllCore passes false, because
	/// it needs just the count of graphics and rendering previews would be wasted work.
	/// </summary>
	static IReadOnlyList<PdfVectorGraphicInfo> FindCore(
		byte[] data,
		PdfVectorGraphicsFindOptions? options,
		bool withThumbnails,
		CancellationToken cancellationToken)
	{
		if (data == null) throw new ArgumentNullException(nameof(data));

		var doc = Engine.PdfDocument.Load(data);

		// Encryption is rejected before the page limit is enforced, so an encrypted file reports
		// NotSupportedException even when it would also exceed the limit.
		if (doc.IsEncrypted)
		{
			throw new NotSupportedException(
				"Encrypted PDF files are not supported. Remove the password protection and try again.");
		}

		LicenseGuard.EnforcePageLimit(doc.PageCount);

		var graphics = Engine.VectorGraphicsFinder.Find(doc, options ?? new PdfVectorGraphicsFindOptions(), withThumbnails, cancellationToken);

		var list = new List<PdfVectorGraphicInfo>(graphics.Count);

		// Index is the position in the engine's list, so a replacement index stays valid only
		// while the same document is searched with the same find options.
		for (var i = 0; i < graphics.Count; i++)
		{
			list.Add(ToInfo(graphics[i], i));
		}

		return list;
	}

	/// <summary>
	/// Bounds falls back to an empty rectangle when the engine reports no occurrences, so callers
	/// get a value rather than an out-of-range exception.
	/// </summary>
	static PdfVectorGraphicInfo ToInfo(Engine.VectorGraphic g, int index)
	{
		var pages = new int[g.PageNumbers.Count];
		g.PageNumbers.CopyTo(pages, 0);

		var occurrences = new PdfRect[g.OccurrenceBounds.Count];

		for (var i = 0; i < occurrences.Length; i++)
		{
			occurrences[i] = ToRect(g.OccurrenceBounds[i]);
		}

		var colors = new PdfColor[g.Colors.Count];

		for (var i = 0; i < colors.Length; i++)
		{
			var rgb = g.Colors[i];
			// Each engine colour is expected to hold at least three components, read in red,
			// green, blue order.
			colors[i] = new PdfColor(rgb[0], rgb[1], rgb[2]);
		}

		return new PdfVectorGraphicInfo
		{
			Index = index,
			PageNumbers = pages,
			Bounds = occurrences.Length > 0 ? occurrences[0] : new PdfRect(),
			OccurrenceBounds = occurrences,
			PathCount = g.PathCount,
			DominantColors = colors,
			ThumbnailPng = g.ThumbnailPng,
			WidthPt = g.Width,
			HeightPt = g.Height,
			Kind = g.Kind,
			Signature = g.Signature,
		};
	}

	/// <summary>
	/// The engine box is two corners, x0, y0, x1, y1; the result is origin plus size, so 10, 20,
	/// 26, 36 becomes x 10, y 20, width 16, height 16.
	/// </summary>
	static PdfRect ToRect(double[] b) => new PdfRect(b[0], b[1], b[2] - b[0], b[3] - b[1]);

	static byte[] ReplaceCore(
		byte[] data,
		IEnumerable<PdfVectorGraphicReplacement> replacements,
		PdfVectorGraphicReplaceOptions? options,
		out PdfVectorGraphicsReplaceResult result,
		CancellationToken cancellationToken)
	{
		if (data == null) throw new ArgumentNullException(nameof(data));
		if (replacements == null) throw new ArgumentNullException(nameof(replacements));

		// The sequence is copied once so a lazy enumerable is evaluated a single time and the
		// emptiness check and the engine see the same items.
		var list = new List<PdfVectorGraphicReplacement>();

		foreach (var r in replacements)
		{
			list.Add(r);
		}

		result = new PdfVectorGraphicsReplaceResult();

		if (list.Count == 0)
		{
			// An empty list returns the input array itself, not a copy, without parsing it; no
			// encryption or page-limit check runs and the report stays all zero.
			return data;
		}

		var doc = Engine.PdfDocument.Load(data);

		if (doc.IsEncrypted)
		{
			throw new NotSupportedException(
				"Encrypted PDF files are not supported. Remove the password protection and try again.");
		}

		LicenseGuard.EnforcePageLimit(doc.PageCount);

		return Engine.VectorGraphicsReplacer.Execute(
			doc, data, list, options ?? new PdfVectorGraphicReplaceOptions(), result, cancellationToken);
	}

	static byte[] ReplaceAllCore(
		byte[] data,
		byte[] replacementImage,
		int[]? graphicIndices,
		PdfVectorGraphicReplaceOptions? options,
		out PdfVectorGraphicsReplaceResult result,
		CancellationToken cancellationToken)
	{
		if (data == null) throw new ArgumentNullException(nameof(data));
		if (replacementImage == null) throw new ArgumentNullException(nameof(replacementImage));

		var replacements = new List<PdfVectorGraphicReplacement>();

		// An empty index array is treated like null and selects every graphic, never none.
		if (graphicIndices != null && graphicIndices.Length > 0)
		{
			foreach (var graphicIndex in graphicIndices)
			{
				replacements.Add(new PdfVectorGraphicReplacement(graphicIndex, replacementImage));
			}
		}
		else
		{
			var effectiveOptions = options ?? new PdfVectorGraphicReplaceOptions();
			// Searching with the same FindOptions the caller used to list the graphics keeps these
			// indices aligned with that list; the document is parsed again inside ReplaceCore.
			var found = FindCore(data, effectiveOptions.FindOptions, false, cancellationToken);

			for (var i = 0; i < found.Count; i++)
			{
				replacements.Add(new PdfVectorGraphicReplacement(i, replacementImage));
			}
		}

		// The original options are passed on, not the defaulted copy, so ReplaceCore applies its
		// own default when they are null.
		return ReplaceCore(data, replacements, options, out result, cancellationToken);
	}

	static byte[] ReadAll(Stream input)
	{
		if (input == null) throw new ArgumentNullException(nameof(input));

		using (var buffer = new MemoryStream())
		{
			input.CopyTo(buffer);
			return buffer.ToArray();
		}
	}
}
