using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Seltevan.PdfEditor.Engine;

/// <summary>
/// TextReplacer — text fitting, styling operators, find/replace matching and encoding helpers.
/// </summary>
internal partial class TextReplacer
{
	/// <summary>
	/// Injects fitting operators (Tz, or Tc/Tw/Tz/Tf in adaptive mode) around the text operator.
	/// </summary>
	/// <returns>Number of operators injected</returns>
	private static int ApplyTextFitting(
		List<ContentOperator> operators,
		int textOpIndex,
		TextFittingMode mode,
		PdfFindReplaceOptions options,
		int origWidth,
		int newWidth,
		string originalText,
		string replacementText,
		double currentTc,
		double currentTw,
		double currentTz,
		double currentFontSize,
		double currentX,
		double pageWidth,
		double tmScaleX,
		FontInfo currentFont,
		string? fontResourceName = null,
		bool hasSameLineTail = true,
		double clampRoomUser = 0,
		TextReplacerResult? fitResult = null,
		List<PdfReplacementDetail>? fitDetails = null,
		int fitPageNumber = 0,
		bool targetIsExact = false)
	{
		if (mode == TextFittingMode.None)
			return 0;

		if (mode == TextFittingMode.PreserveWidth)
		{
			// Original scale‑width formula
			double scalePct = CalculateScalePct(origWidth, newWidth, currentTz,
				originalText.Length, replacementText.Length);
			if (origWidth > 0 && newWidth > origWidth && currentFontSize > 0)
			{
				// A zero Tm scale would zero both widths, so it is treated as 1. Only the
				// magnitude is used, so mirrored text still reports a positive width.
				double preserveTmAbs = tmScaleX == 0 ? 1.0 : System.Math.Abs(tmScaleX);
				double preservePredicted = newWidth / 1000.0 * currentFontSize
					* (scalePct / 100.0) * preserveTmAbs;
				double preserveOriginal = origWidth / 1000.0 * currentFontSize
					* (currentTz / 100.0) * preserveTmAbs;
				// Here the overflow is the growth over the original width after clamped scaling.
				// For example, orig 1000, new 1500, size 10 and Tz 100 give scale 66.67, so both
				// widths are 10 and no overflow is recorded.
				RecordFitOverflow(fitResult, fitDetails, fitPageNumber,
					originalText, replacementText, preservePredicted - preserveOriginal);
			}
			// Tz is only emitted when it changes by more than 0.01, which keeps rounding noise out
			// of the content stream.
			if (System.Math.Abs(scalePct - currentTz) > 0.01)
			{
				var tzNew = new ContentOperator
				{
					Operator = "Tz",
					Operands = new List<PdfObj> { new PdfReal(System.Math.Round(scalePct, 2)) },
					Modified = true
				};
				// The new Tz goes in front of the text operator, which moves it to textOpIndex +
				// 1. The restore is therefore inserted at textOpIndex + 2, right after the text.
				operators.Insert(textOpIndex, tzNew);

				var tzRestore = new ContentOperator
				{
					Operator = "Tz",
					Operands = new List<PdfObj> { new PdfReal(System.Math.Round(currentTz, 2)) },
					Modified = true
				};
				operators.Insert(textOpIndex + 2, tzRestore);

				return 2;
			}
			return 0;
		}

		if (mode == TextFittingMode.FitToPage)
		{
			// Without a page width there is no margin to fit against, so nothing is injected.
			if (pageWidth <= 0)
				return 0;

			double scaleFactor = CalculateFitToPageTz(origWidth, newWidth,
				originalText, replacementText, currentTz,
				currentX, pageWidth, currentFontSize, options.MinHorizontalScale, tmScaleX);
			// Record how far the scaled text still runs past the right page margin.
			if (newWidth > 0 && currentFontSize > 0 && currentX > 0)
			{
				double fitTmAbs = tmScaleX == 0 ? 1.0 : System.Math.Abs(tmScaleX);
				double fitPredicted = newWidth / 1000.0 * currentFontSize
					* (scaleFactor / 100.0) * fitTmAbs;
				// The room is measured from the current X to a 36‑unit right margin, and a
				// positive value is how far the text still runs past that margin.
				RecordFitOverflow(fitResult, fitDetails, fitPageNumber,
					originalText, replacementText,
					fitPredicted - (pageWidth - 36 - currentX));
			}
			// This path uses a coarser 0.1 threshold than PreserveWidth, because its result is
			// floored and only matters when it actually shrinks the text.
			if (System.Math.Abs(scaleFactor - currentTz) > 0.1)
			{
				var tzNew = new ContentOperator
				{
					Operator = "Tz",
					Operands = new List<PdfObj> { new PdfReal(System.Math.Round(scaleFactor, 2)) },
					Modified = true
				};
				operators.Insert(textOpIndex, tzNew);

				var tzRestore = new ContentOperator
				{
					Operator = "Tz",
					Operands = new List<PdfObj> { new PdfReal(System.Math.Round(currentTz, 2)) },
					Modified = true
				};
				operators.Insert(textOpIndex + 2, tzRestore);

				return 2;
			}
			return 0;
		}

		if (mode == TextFittingMode.Adaptive)
		{
			// The operand values passed here must be the state in effect at the text op, because
			// InjectFittingOperators restores exactly these values afterwards.
			var fitting = CalculateAdaptiveFitting(origWidth, newWidth,
				originalText, replacementText, currentTc, currentTw, currentTz,
				currentFontSize, options, pageWidth, currentX, tmScaleX,
				hasSameLineTail, clampRoomUser: clampRoomUser,
				targetIsExact: targetIsExact,
				// Line‑block replacements are squeezed via Tz only.
				tzOnly: TextLineBlock.IsBlockLine(replacementText));
			// The overflow is recorded even when no operator ends up being injected.
			RecordFitOverflow(fitResult, fitDetails, fitPageNumber,
				originalText, replacementText, fitting.OverflowUser);

			// Check if any fitting is needed
			if (fitting.NeedsTcChange(currentTc) ||
				fitting.NeedsTwChange(currentTw) ||
				fitting.NeedsTzChange(currentTz) ||
				fitting.NeedsFontSizeChange(currentFontSize))
			{
				// The returned count covers both the pre and post operators. Later styling
				// injection relies on it to find the text operator and its tail.
				return InjectFittingOperators(operators, textOpIndex, fitting,
					currentTc, currentTw, currentTz, currentFontSize, fontResourceName);
			}

			return 0;
		}

		return 0;
	}

	/// <summary>
	/// Calculates Tz percentage scale so that replacement text occupies <paramref name="origWidth"/> (original scale‑width).
	/// Uses original glyph widths when available and falls back to length ratio.
	/// </summary>
	internal static double CalculateScalePct(int origWidth, int newWidth, double currentTz, int origLen, int newLen)
	{
		double scaleRatio;
		// Real glyph widths come first. The length ratio is only a fallback, and equal lengths
		// with no widths leave Tz unchanged.
		if (origWidth > 0 && newWidth > 0)
			scaleRatio = (double)origWidth / newWidth;
		else if (newLen > 0 && origLen > 0 && newLen != origLen)
			scaleRatio = (double)origLen / newLen;
		else
			return currentTz;               // no change possible

		// For example, Tz 100 with orig 1000 and new 1250 gives 80. The result is clamped to the
		// range 10–200, so extreme ratios are capped.
		double scalePct = currentTz * scaleRatio;
		if (scalePct < 10) scalePct = 10;
		if (scalePct > 200) scalePct = 200;
		return scalePct;
	}

	/// <summary>
	/// Adaptive fitting: progressively tries Tc, Tw, Tz, and font shrink.
	/// </summary>
	internal static TextFittingResult CalculateAdaptiveFitting(
		int origWidth, int newWidth,
		string originalText, string replacementText,
		double currentTc, double currentTw, double currentTz,
		double fontSize, PdfFindReplaceOptions options,
		double pageWidth = 0, double currentX = 0,
		double tmScaleX = 1,
		bool clampToOriginal = true,
		double minTzOverride = 0,
		double clampRoomUser = 0,
		bool targetIsExact = false,
		bool tzOnly = false)
	{
		var result = new TextFittingResult
		{
			Tc = currentTc,
			Tw = currentTw,
			Tz = currentTz,
			FontSize = fontSize
		};

		int charCount = replacementText.Length;
		int origCharCount = originalText.Length;
		// An empty original or replacement leaves every value as it was, which also prevents the
		// divide by charCount further down.
		if (charCount == 0 || origCharCount == 0)
			return result;

		// Count spaces in replacement for Tw calculation
		int spaceCount = 0;
		for (int i = 0; i < charCount; i++)
		{
			if (replacementText[i] == ' ')
				spaceCount++;
		}

		// The Tm horizontal scale in effect for this show‑op.
		if (tmScaleX == 0) tmScaleX = 1;

		double tzRatio = currentTz / 100.0;

		// Original and target widths in user space.
		double origWidthUser;
		double targetWidthUser;
		if (origWidth > 0 && newWidth > 0)
		{
			// These widths are in user space and include Tc per character, but not Tw. For
			// example, a width of 2000 at size 12, Tc 0, Tz 100 and Tm 1 gives 24 units.
			origWidthUser   = (origWidth / 1000.0 * fontSize + origCharCount * currentTc) * tzRatio * tmScaleX;
			targetWidthUser = (newWidth  / 1000.0 * fontSize + replacementText.Length * currentTc) * tzRatio * tmScaleX;
		}
		else
		{
			// 500/1000 em is used as the per‑glyph guess when no glyph metrics are known.
			double assumedAvg = 500;   // fallback average advance, in 1000‑units
			origWidthUser   = (origCharCount * assumedAvg / 1000.0 * fontSize + origCharCount * currentTc) * tzRatio * tmScaleX;
			targetWidthUser = (charCount     * assumedAvg / 1000.0 * fontSize + charCount     * currentTc) * tzRatio * tmScaleX;
		}

		// Available line width in user space up to the right page margin.
		double margin = 36; // default 0.5 inch
		double availUser;
		if (pageWidth > 0 && currentX > 0)
		{
			double remaining = pageWidth - margin - currentX;
			// If X is already past the margin, the original width is used as the room instead of a
			// negative value.
			availUser = (remaining > 0) ? remaining : origWidthUser;
		}
		else
		{
			availUser = origWidthUser;
		}
		// Small safety inset for glyph side bearing.
		availUser -= 2;
		if (availUser <= 0)
			return result;

		// Replacement is not wider than the original: nothing to fit.
		if (targetWidthUser <= origWidthUser)
			return result;

		// Keep a wider replacement close to the original text's own width.
		if (clampToOriginal && targetWidthUser > origWidthUser && origWidthUser > 0)
		{
			// By default the target width is the original minus 15%. With targetIsExact, at most 1
			// unit is taken off once the original is wider than about 6.7 units. For example, an
			// original of 100 becomes 99 instead of 85. A larger clampRoomUser overrides the
			// floor.
			double floored = targetIsExact ? System.Math.Max(origWidthUser - 1, origWidthUser * 0.85) : origWidthUser * 0.85;
			if (clampRoomUser > floored) floored = clampRoomUser;
			availUser = System.Math.Min(availUser, floored);
		}

		// Convert to unscaled (text‑space) units by dividing by (tzRatio * tmScaleX).
		double userPerText = tzRatio * tmScaleX;
		// A negative Tz or Tm product would flip every comparison below, so it falls back to 1.
		if (userPerText <= 0) userPerText = 1;
		double scaledWidth      = targetWidthUser / userPerText;
		double availUnscaled    = availUser       / userPerText;

		// The Tc and Tw cuts are capped at 0.5 and 1.5 user units, expressed in text space, so
		// spacing never collapses.
		double maxTcSqueeze = 0.5 / userPerText;
		double maxTwSqueeze = 1.5 / userPerText;

		// Step 1 — tighten character spacing (Tc).
		if (!tzOnly && scaledWidth > availUnscaled)
		{
			double excess = scaledWidth - availUnscaled;
			// The excess is spread evenly over all characters. For example, an excess of 2 over 10
			// characters gives 0.2, which is under the 0.5 cap, so Tc drops by 0.2.
			double tcCut = System.Math.Min(maxTcSqueeze, excess / charCount);
			result.Tc = currentTc - tcCut;
			scaledWidth -= tcCut * charCount;
		}

		// Step 2 — tighten word spacing (Tw), keeping a minimal space advance.
		if (!tzOnly && scaledWidth > availUnscaled && spaceCount > 0)
		{
			// A space is estimated at 0.25 em plus Tc. Tw may only cut the part above one user
			// unit, so spaces stay visible.
			double spaceAdvance = 0.25 * fontSize + result.Tc;
			double minSpace = 1.0 / userPerText;
			double twRoom = System.Math.Max(0, spaceAdvance - minSpace);
			double twLimit = System.Math.Min(maxTwSqueeze, twRoom);
			double excess = scaledWidth - availUnscaled;
			double twCut = System.Math.Min(twLimit, excess / spaceCount);
			result.Tw = currentTw - twCut;
			scaledWidth -= twCut * spaceCount;
		}

		// Step 3 — horizontal scaling (Tz), floored at the minimum scale.
		double minTz = minTzOverride > 0 ? minTzOverride : System.Math.Max(options.MinHorizontalScale, 50);
		if (scaledWidth > availUnscaled)
		{
			// Tz scales the width linearly. For example, avail 80 against width 100 at Tz 100
			// gives 80. The width is then rescaled by the chosen Tz, which may stay above the
			// target because of the floor.
			double tzResult = availUnscaled / scaledWidth * currentTz;
			result.Tz = System.Math.Max(tzResult, minTz);
			scaledWidth *= result.Tz / currentTz;
		}

		// Step 4 — limited font size reduction.
		if (!tzOnly && scaledWidth > availUnscaled && options.MaxFontSizeReduction > 0)
		{
			// Damp the shrink for Tm‑scaled text so more of the squeeze falls on Tz.
			double maxReduction = tmScaleX > 1
				? options.MaxFontSizeReduction / tmScaleX
				: options.MaxFontSizeReduction;
			// The shrink is limited both to what is still needed and to MaxFontSizeReduction. Any
			// remainder is handled by the emergency steps.
			double ratio = availUnscaled / scaledWidth;
			double maxAllowed = System.Math.Min(
				fontSize * (1.0 - ratio),
				maxReduction);
			double reducedSize = fontSize - maxAllowed;
			if (reducedSize > 0 && reducedSize < result.FontSize)
			{
				scaledWidth *= reducedSize / result.FontSize;
				result.FontSize = reducedSize;
			}
		}

		// Hard limit: the available width, widened to the original width (or clamp room).
		double hardLimitUser = availUser;
		if (clampToOriginal)
		{
			double roomUser = System.Math.Max(origWidthUser, clampRoomUser);
			if (roomUser > hardLimitUser)
				hardLimitUser = roomUser;
		}
		double hardLimit = hardLimitUser / userPerText;

		// Step 5 — emergency Tz squeeze down to the hard minimum scale.
		if (!tzOnly && scaledWidth > hardLimit)
		{
			// The emergency floor is a fixed 50% and ignores MinHorizontalScale. It only applies
			// when the current Tz is above it.
			double hardMinTz = minTzOverride > 0 ? minTzOverride : 50;
			if (result.Tz > hardMinTz)
			{
				double newTz = System.Math.Max(hardLimit / scaledWidth * result.Tz, hardMinTz);
				if (newTz < result.Tz)
				{
					scaledWidth *= newTz / result.Tz;
					result.Tz = newTz;
				}
			}
		}

		// Step 6 — emergency font shrink, down to 60% of the original size.
		if (!tzOnly && scaledWidth > hardLimit && result.FontSize > 0)
		{
			// The font never goes below 60% of the incoming size, counted across both font
			// reduction steps.
			double minFont = fontSize * 0.6;
			if (result.FontSize > minFont)
			{
				double reducedSize = System.Math.Max(hardLimit / scaledWidth * result.FontSize, minFont);
				if (reducedSize < result.FontSize)
				{
					scaledWidth *= reducedSize / result.FontSize;
					result.FontSize = reducedSize;
				}
			}
		}

		// Overflow is whatever still exceeds the hard limit, converted back to user units and
		// never negative.
		result.OverflowUser = System.Math.Max(0, (scaledWidth - hardLimit) * userPerText);

		return result;
	}

	/// <summary>
	/// Fit‑to‑page: when <paramref name="newWidth"/> exceeds the available space, shrink Tz
	/// so text fits from the current X position to the page margin.
	/// </summary>
	internal static double CalculateFitToPageTz(
		int origWidth, int newWidth,
		string originalText, string replacementText,
		double currentTz, double currentX,
		double pageWidth, double fontSize,
		int minHorizontalScale, double tmScaleX = 1)
	{
		if (tmScaleX == 0) tmScaleX = 1;
		double textWidthUser; // in user space
		if (newWidth > 0 && fontSize > 0)
		{
			// Scaled by Tz and Tm, so it can be compared with page units.
			textWidthUser = (newWidth * fontSize) / 1000.0 * (currentTz / 100.0) * tmScaleX;
		}
		else if (replacementText.Length > 0 && fontSize > 0)
		{
			double estimatedAvg = 500; // AFM 1000-unit metric; the fallback stays theoretical
			textWidthUser = replacementText.Length * (estimatedAvg / 1000.0) * fontSize * (currentTz / 100.0) * tmScaleX;
		}
		else
		{
			return currentTz;
		}

		double margin = 36;
		double availWidth = pageWidth - margin - currentX;
		if (availWidth <= 0 || textWidthUser <= availWidth)
			return currentTz;

		double scaleFactor = (availWidth / textWidthUser) * currentTz;

		// Like the adaptive path, the floor never goes below 50%.
		double minTz = System.Math.Max(minHorizontalScale, 50);
		return System.Math.Max(scaleFactor, minTz);
	}

	/// <summary>
	/// Injects Tc/Tw/Tz/Tf operator pairs around the text operator.
	/// </summary>
	private static int InjectFittingOperators(
		List<ContentOperator> operators, int textOpIndex,
		TextFittingResult fitting,
		double originalTc, double originalTw, double originalTz, double originalFontSize,
		string? fontResourceName)
	{
		// The pre‑operators go in as Tf, Tc, Tw, Tz directly before the text. Each one is inserted
		// at textOpIndex + inserted, so the text operator ends up at textOpIndex + inserted.
		int inserted = 0;

		// Pre‑ops: apply fitting
		if (fitting.NeedsFontSizeChange(originalFontSize) && fontResourceName != null)
		{
			var tf = new ContentOperator
			{
				Operator = "Tf",
				Operands = new List<PdfObj> { new PdfName(fontResourceName), new PdfReal(System.Math.Round(fitting.FontSize, 2)) },
				Modified = true
			};
			operators.Insert(textOpIndex, tf);
			inserted++;
		}

		if (fitting.NeedsTcChange(originalTc))
		{
			var tc = new ContentOperator
			{
				Operator = "Tc",
				Operands = new List<PdfObj> { new PdfReal(System.Math.Round(fitting.Tc, 3)) },
				Modified = true
			};
			operators.Insert(textOpIndex + inserted, tc);
			inserted++;
		}

		if (fitting.NeedsTwChange(originalTw))
		{
			var tw = new ContentOperator
			{
				Operator = "Tw",
				Operands = new List<PdfObj> { new PdfReal(System.Math.Round(fitting.Tw, 3)) },
				Modified = true
			};
			operators.Insert(textOpIndex + inserted, tw);
			inserted++;
		}

		if (fitting.NeedsTzChange(originalTz))
		{
			var tz = new ContentOperator
			{
				Operator = "Tz",
				Operands = new List<PdfObj> { new PdfReal(System.Math.Round(fitting.Tz, 2)) },
				Modified = true
			};
			operators.Insert(textOpIndex + inserted, tz);
			inserted++;
		}

		// Post‑ops: restore original values
		int restoreInsertIdx = textOpIndex + inserted + 1; // +1 for the actual text operator
		int restored = 0;

		if (fitting.NeedsTzChange(originalTz))
		{
			var tzr = new ContentOperator
			{
				Operator = "Tz",
				Operands = new List<PdfObj> { new PdfReal(System.Math.Round(originalTz, 2)) },
				Modified = true
			};
			operators.Insert(restoreInsertIdx + restored, tzr);
			restored++;
		}

		if (fitting.NeedsTwChange(originalTw))
		{
			var twr = new ContentOperator
			{
				Operator = "Tw",
				Operands = new List<PdfObj> { new PdfReal(System.Math.Round(originalTw, 3)) },
				Modified = true
			};
			operators.Insert(restoreInsertIdx + restored, twr);
			restored++;
		}

		if (fitting.NeedsTcChange(originalTc))
		{
			var tcr = new ContentOperator
			{
				Operator = "Tc",
				Operands = new List<PdfObj> { new PdfReal(System.Math.Round(originalTc, 3)) },
				Modified = true
			};
			operators.Insert(restoreInsertIdx + restored, tcr);
			restored++;
		}

		if (fitting.NeedsFontSizeChange(originalFontSize) && fontResourceName != null)
		{
			var tfr = new ContentOperator
			{
				Operator = "Tf",
				Operands = new List<PdfObj> { new PdfName(fontResourceName), new PdfReal(System.Math.Round(originalFontSize, 2)) },
				Modified = true
			};
			operators.Insert(restoreInsertIdx + restored, tfr);
			restored++;
		}

		return inserted + restored;
	}

	/// <summary>
	/// Number of styling operators inserted in front of the text operator for the given options.
	/// </summary>
	private static int StylingInsertedBefore(PdfFindReplaceOptions o)
	{
		// This must match what the Inject* helpers actually place in front of the text op: colour
		// 1 (rg), bold 3 (w, RG, Tr), underline 5 and highlight 5. Strikethrough goes after the
		// text, so it is not counted.
		int count = 0;
		if (o.ReplacementTextColor != null)
			count++;
		if (o.ReplacementBold)
			count += 3;
		if (o.ReplacementUnderline)
			count += 5;
		if (o.ReplacementHighlightColor != null)
			count += 5;
		return count;
	}

	/// <summary>
	/// Injects operators for visual styling: text colour,
	/// bold, underline, highlight, strikethrough.
	/// Call AFTER ApplyTextFitting so Tc/Tw/Tz restoration ops are already in place.
	/// </summary>
	/// <returns>Number of operators injected.</returns>
	private static int InjectStylingOperators(
		List<ContentOperator> operators,
		int textOpIndex,
		int fittingInserted,
		PdfFindReplaceOptions options,
		double currentFillR, double currentFillG, double currentFillB,
		double highlightX, double highlightY,
		double currentFontSize,
		double tmScaleX,
		double tmScaleY,
		double currentTz,
		int replacementTextLength,
		int newWidthMetric,
		int currentTr)
	{
		int stylingInserted = 0;

		// Determine the text‑drawing colour that is active at the text op after ApplyTextFitting.
		double texR = options.ReplacementTextColor?.R ?? currentFillR;
		double texG = options.ReplacementTextColor?.G ?? currentFillG;
		double texB = options.ReplacementTextColor?.B ?? currentFillB;

		// Compute absolute scale factors (flip guard).
		double absA = System.Math.Abs(tmScaleX);
		// Scales below 1e‑3 are treated as 1 so that decoration sizes cannot collapse to zero.
		if (absA < 1e-3) absA = 1;
		double absD = System.Math.Abs(tmScaleY);
		if (absD < 1e-3) absD = 1;
		// Sign of tmScaleY: +1 = upright, ‑1 = vertically flipped.
		double dSign = tmScaleY >= 0 ? 1.0 : -1.0;

		// Text advance in user‑space units; newWidthMetric is in font units.
		double textAdvUser;
		// The fallback assumes half an em per character and ignores Tz.
		if (newWidthMetric > 0)
			textAdvUser = (newWidthMetric / 1000.0) * currentFontSize * absA * (currentTz / 100.0);
		else
			textAdvUser = replacementTextLength * currentFontSize * 0.5 * absA;

		if (options.ReplacementTextColor != null)
		{
			// Every injector inserts at textOpIndex, so each new group lands in front of the
			// previous ones. The offset of fitting plus earlier styling tells each one where the
			// text op and its restores now sit.
			int c = InjectColorOperators(operators, textOpIndex,
				fittingInserted + stylingInserted, options.ReplacementTextColor,
				currentFillR, currentFillG, currentFillB);
			stylingInserted += c;
		}

		if (options.ReplacementBold)
		{
			int b = InjectBoldOperators(operators, textOpIndex,
				fittingInserted + stylingInserted,
				texR, texG, texB, currentFontSize, tmScaleY, currentTr);
			stylingInserted += b;
		}

		if (options.ReplacementUnderline)
		{
			// Underline sits below the baseline in the writing direction (dSign handles flipped text).
			double lineThickness = currentFontSize * absD * 0.05;
			// For example, at size 10 the underline is 0.5 thick and sits 1.5 below the baseline.
			double underlineY  = highlightY - dSign * currentFontSize * absD * 0.15;
			int u = InjectDecorationLineOperators(operators, textOpIndex,
				texR, texG, texB,
				highlightX, underlineY, textAdvUser, lineThickness);
			stylingInserted += u;
		}

		if (options.ReplacementHighlightColor != null)
		{
			// Highlight spans the full text height, starting slightly below the baseline.
			double highlightH = dSign * currentFontSize * absD * 1.2;
			double highlightYEdge = highlightY - dSign * currentFontSize * absD * 0.15;
			int h = InjectHighlightOperators(operators, textOpIndex,
				options.ReplacementHighlightColor,
				highlightX, highlightYEdge, textAdvUser, highlightH);
			stylingInserted += h;
		}

		if (options.ReplacementStrikethrough)
		{
			// Strikethrough sits above the baseline in the writing direction.
			double lineThickness     = currentFontSize * absD * 0.05;
			// At size 10 the strike line sits 3 units above the baseline.
			double strikeY = highlightY + dSign * currentFontSize * absD * 0.3;        // mid‑ascent
			// Strikethrough is inserted right after the text operator.
			int strikePos = textOpIndex + stylingInserted + fittingInserted + 1;
			int s = InjectDecorationLineOperators(operators, strikePos,
				texR, texG, texB,
				highlightX, strikeY, textAdvUser, lineThickness);
			stylingInserted += s;
		}

		return stylingInserted;
	}

	// ─── Styling helpers ──────────────────────────────────────────────────────

	/// <summary>
	/// Wraps the replacement text block with rg (colour) operators and restores original colour.
	/// </summary>
	private static int InjectColorOperators(List<ContentOperator> operators, int blockStart, int fittingInserted, PdfColor color, double origR, double origG, double origB)
	{
		var rg = new ContentOperator
		{
			Operator = "rg",
			Operands = new List<PdfObj>
			{
				new PdfReal(System.Math.Round(color.R, 4)),
				new PdfReal(System.Math.Round(color.G, 4)),
				new PdfReal(System.Math.Round(color.B, 4))
			},
			Modified = true
		};
		// Inserting rg moves the text op forward by one. Its new position is blockStart +
		// fittingInserted + 1, so the restore goes one past it.
		operators.Insert(blockStart, rg);

		// Restore after text op (block grew by 1 op from rg insertion above)
		var rgRestore = new ContentOperator
		{
			Operator = "rg",
			Operands = new List<PdfObj>
			{
				new PdfReal(System.Math.Round(origR, 4)),
				new PdfReal(System.Math.Round(origG, 4)),
				new PdfReal(System.Math.Round(origB, 4))
			},
			Modified = true
		};
		operators.Insert(blockStart + fittingInserted + 2, rgRestore);
		return 2;
	}

	/// <summary>
	/// Adds filled‑rect operators for a highlight background.
	/// Inserts q / rg / re / f / Q so it renders behind the text.
	/// </summary>
	private static int InjectHighlightOperators(List<ContentOperator> operators, int blockStart, PdfColor color, double x, double y, double width, double height)
	{
		var ops = new[]
		{
			new ContentOperator { Operator = "q", Modified = true, DecorationHoist = "BeforeBt" },
			new ContentOperator
			{
				Operator = "rg",
				Operands = new List<PdfObj>
				{
					new PdfReal(System.Math.Round(color.R, 4)),
					new PdfReal(System.Math.Round(color.G, 4)),
					new PdfReal(System.Math.Round(color.B, 4))
				},
				Modified = true
			},
			new ContentOperator
			{
				Operator = "re",
				Operands = new List<PdfObj>
				{
					new PdfReal(System.Math.Round(x, 2)),
					new PdfReal(System.Math.Round(y, 2)),
					new PdfReal(System.Math.Round(width, 2)),
					new PdfReal(System.Math.Round(height, 2))
				},
				Modified = true
			},
			new ContentOperator { Operator = "f", Modified = true },
			new ContentOperator { Operator = "Q", Modified = true }
		};

		operators.InsertRange(blockStart, ops);
		return ops.Length;
	}

	/// <summary>
	/// Wraps text with Tr=2 (fill+stroke) and a temporary stroke colour for bold simulation.
	///
	/// Op‑layout around the text block:
	///   blockStart + 0  : w   (line width)
	///   blockStart + 1  : RG  (stroke colour)
	///   blockStart + 2  : Tr=2 (fill + stroke)
	///   blockStart + 3 + innerBlockSize + 1 : Tr restore after the text op
	///   then the w and stroke colour from before the block
	///
	/// <paramref name="innerBlockSize"/> is the number of operators already inserted
	/// by the earlier fitting/colour injectors.
	/// </summary>
	private static int InjectBoldOperators(List<ContentOperator> operators, int blockStart, int innerBlockSize, double strokeR, double strokeG, double strokeB, double fontSize, double tmScaleY, int originalTr)
	{
		// The stroke width is 2.5% of the vertically scaled size with a floor of 0.2. For example,
		// size 12 gives 0.3.
		double lineWidth = System.Math.Max(0.2, fontSize * System.Math.Abs(tmScaleY) * 0.025);

		var ops = new ContentOperator[]
		{
			new ContentOperator
			{
				Operator = "w",
				Operands = new List<PdfObj>
				{
					new PdfReal(System.Math.Round(lineWidth, 2))
				},
				Modified = true
			},
			new ContentOperator
			{
				Operator = "RG", // uppercase = sets stroking color
				Operands = new List<PdfObj>
				{
					new PdfReal(System.Math.Round(strokeR, 4)),
					new PdfReal(System.Math.Round(strokeG, 4)),
					new PdfReal(System.Math.Round(strokeB, 4))
				},
				Modified = true
			},
			new ContentOperator
			{
				Operator = "Tr",
				Operands = new List<PdfObj>
				{
					new PdfInt(2) // fill + stroke
				},
				Modified = true
			}
		};

		// Insert Tr=2 after w and RG,
		// then restore original Tr after text op
		// +3 = skip w + RG + Tr=2
		// +innerBlockSize + 1 = operators inserted earlier, plus the text op itself
		operators.Insert(blockStart,     ops[0]);
		operators.Insert(blockStart + 1, ops[1]);
		operators.Insert(blockStart + 2, ops[2]);

		var trRestore = new ContentOperator
		{
			Operator = "Tr",
			Operands = new List<PdfObj> { new PdfInt(originalTr) },
			Modified = true
		};
		// The w and RG stay in force after ET, so the stroke state from before the block is put
		// back right after the Tr restore; it is read from the operators in front of blockStart.
		var strokeRestore = StrokeStateBefore(operators, blockStart);
		// After w, RG and Tr, the text op sits at blockStart + 3 + innerBlockSize. The restore
		// goes right after it, in front of the fitting and colour restores.
		operators.Insert(blockStart + 3 + innerBlockSize + 1, trRestore);
		operators.InsertRange(blockStart + 3 + innerBlockSize + 2, strokeRestore);

		return ops.Length + 1 + strokeRestore.Count;
	}

	/// <summary>
	/// Copies of the line width and stroke colour operators in force at <paramref name="index"/>,
	/// skipping closed q..Q groups, so the synthetic bold can put them back after its text. Where
	/// the stream sets none, the initial 1 w and 0 G stand in. SC/SCN come with the colour space
	/// operator they rely on.
	/// </summary>
	private static List<ContentOperator> StrokeStateBefore(List<ContentOperator> operators, int index)
	{
		ContentOperator? width = null, space = null, colour = null;
		int depth = 0;
		for (int k = index - 1; k >= 0 && (width == null || space == null); k--)
		{
			string name = operators[k].Operator;
			if (name == "Q") depth++;
			else if (name == "q") depth = System.Math.Max(0, depth - 1);
			else if (depth > 0) continue;
			else if (name == "w") width ??= operators[k];
			else if ((name == "SC" || name == "SCN") && space == null) colour ??= operators[k];
			else if (name == "CS" || name == "RG" || name == "G" || name == "K") space ??= operators[k];
		}

		var restore = new List<ContentOperator>
		{
			new ContentOperator { Operator = "w", Operands = width != null ? new List<PdfObj>(width.Operands) : new List<PdfObj> { new PdfInt(1) }, Modified = true },
			new ContentOperator { Operator = space?.Operator ?? "G", Operands = space != null ? new List<PdfObj>(space.Operands) : new List<PdfObj> { new PdfInt(0) }, Modified = true }
		};
		if (colour != null)
			restore.Add(new ContentOperator { Operator = colour.Operator, Operands = new List<PdfObj>(colour.Operands), Modified = true });
		return restore;
	}

	/// <summary>
	/// Emit a solid filled rectangle as q/rg/re/f/Q for underline or
	/// strikethrough decorations; the q is marked to be hoisted after the ET
	/// that closes the text block.
	/// </summary>
	private static int InjectDecorationLineOperators(List<ContentOperator> operators, int insertIndex,
		double r, double g, double b,
		double x, double y, double width, double thickness)
	{
		var ops = new[]
		{
			new ContentOperator { Operator = "q",  Modified = true, DecorationHoist = "AfterEt" },
			new ContentOperator
			{
				Operator = "rg",
				Operands = new List<PdfObj>
				{
					new PdfReal(System.Math.Round(r, 4)),
					new PdfReal(System.Math.Round(g, 4)),
					new PdfReal(System.Math.Round(b, 4))
				},
				Modified = true
			},
			new ContentOperator
			{
				Operator = "re",
				Operands = new List<PdfObj>
				{
					new PdfReal(System.Math.Round(x, 2)),
					new PdfReal(System.Math.Round(y, 2)),
					new PdfReal(System.Math.Round(width, 2)),
					new PdfReal(System.Math.Round(thickness, 2))
				},
				Modified = true
			},
			new ContentOperator { Operator = "f", Modified = true },
			new ContentOperator { Operator = "Q",  Modified = true }
		};

		operators.InsertRange(insertIndex, ops);
		return ops.Length;
	}

	/// <summary>
	/// Finds all match positions (sorted, non‑overlapping) for all find/replace pairs
	/// against text.
	/// </summary>
	private static List<(int Pos, int Len)> FindAllMatchPositions(string text,
		List<FindReplacePair> pairsList, PdfFindReplaceOptions options)
	{
		var allMatches = new List<(int Pos, int Len)>();
		// Matching runs on the folded text, and OriginalRange maps each hit back to indices in the
		// unfolded text.
		EquivalentText equivalentText = EquivalentText.Create(text, options.MatchEquivalentCharacters);
		string searchableText = equivalentText.Text;

		foreach (var pair in pairsList)
		{
			if (string.IsNullOrEmpty(pair.Search))
				continue;

			bool useRegex = pair.IsRegex || options.UseRegex;
			string searchText = EquivalentText.Fold(pair.Search, options.MatchEquivalentCharacters);

			if (useRegex)
			{
				var flags = RegexOptions.None;
				if (!options.CaseSensitive)
					flags |= RegexOptions.IgnoreCase;

				// With whole‑word matching the pattern is wrapped in a non‑capturing group, so an
				// alternation stays inside the \b anchors.
				string pattern = options.WholeWordOnly
					? @"\b(?:" + searchText + @")\b"
					: searchText;

				// A pattern that fails to parse or run only drops its own pair. The other pairs
				// still match.
				try
				{
					foreach (Match m in Regex.Matches(searchableText, pattern, flags))
						allMatches.Add(OriginalRange(equivalentText, m.Index, m.Length));
				}
				catch
				{
					// Invalid regex — skip this pair
				}
			}
			else
			{
				var comparison = options.CaseSensitive
					? StringComparison.Ordinal
					: StringComparison.OrdinalIgnoreCase;

				int pos = 0;
				// The loop stops once the remaining text is shorter than the search text.
				while (pos <= searchableText.Length - searchText.Length)
				{
					pos = searchableText.IndexOf(searchText, pos, comparison);
					if (pos < 0) break;

					// WholeWordOnly: skip matches not bounded by word boundaries
					if (!options.WholeWordOnly || IsWholeWordMatch(searchableText, pos, searchText.Length))
						allMatches.Add(OriginalRange(equivalentText, pos, searchText.Length));

					// Advancing by the match length means one search text never yields overlapping
					// hits, even where it skips an overlapping whole‑word candidate.
					pos += System.Math.Max(1, searchText.Length);
				}
			}
		}

		// Sort by position and remove overlaps
		if (allMatches.Count == 0) return allMatches;

		allMatches.Sort((a, b) => a.Pos.CompareTo(b.Pos));

		var merged = new List<(int Pos, int Len)> { allMatches[0] };
		for (int i = 1; i < allMatches.Count; i++)
		{
			var prev = merged[merged.Count - 1];
			int prevEnd = prev.Pos + prev.Len;

			// Matches that touch are merged as well as ones that overlap. For example, (0,3) and
			// (3,2) become (0,5). Hits from different pairs can therefore fuse into one range.
			if (allMatches[i].Pos <= prevEnd)
			{
				// Overlapping — merge
				int newEnd = System.Math.Max(prevEnd, allMatches[i].Pos + allMatches[i].Len);
				merged[merged.Count - 1] = (prev.Pos, newEnd - prev.Pos);
			}
			else
			{
				merged.Add(allMatches[i]);
			}
		}

		return merged;
	}

	// ─── Helpers ────────────────────────────────────────────────────────────

	/// <summary>True for the Hebrew block and the RIGHT‑TO‑LEFT MARK.</summary>
	private static bool IsRtlChar(char c) =>
		(c >= 0x0590 && c <= 0x05FF) ||   // Hebrew
		(c == 0x200F);                    // U+200F RIGHT‑TO‑LEFT MARK

	/// <summary>
	/// Logical string → VISUAL (display) order: characters outside Hebrew runs stay put,
	/// every Hebrew run (extended across spaces and neutrals up to the last Hebrew
	/// character before a non‑Hebrew letter) is reversed, with brackets mirrored and
	/// digit runs kept in reading order.
	/// Strings with surrogate pairs or without Hebrew are returned untouched.
	/// </summary>
	internal static string ToVisualOrder(string text)
	{
		if (string.IsNullOrEmpty(text))
			return text;

		bool hasHebrew = false;
		foreach (char c in text)
		{
			// A single surrogate anywhere leaves the whole string in logical order.
			if (char.IsSurrogate(c)) return text;   // supplementary planes: left untouched
			if (IsRtlChar(c)) hasHebrew = true;
		}

		if (!hasHebrew)
			return text;   // nothing to reorder

		var sb = new System.Text.StringBuilder(text.Length);
		int i = 0;
		while (i < text.Length)
		{
			if (!IsRtlChar(text[i])) { sb.Append(text[i]); i++; continue; }

			// Extend the run to the last Hebrew character before a non‑Hebrew letter.
			int end = i;
			// Spaces, digits and punctuation between Hebrew characters join the run. Trailing
			// neutrals after the last Hebrew character do not, and stay in place.
			for (int j = i; j < text.Length; j++)
			{
				char c = text[j];
				if (IsRtlChar(c)) { end = j; continue; }
				if (char.IsLetter(c)) break;
			}
			sb.Append(ReverseRtlSegment(text.Substring(i, end - i + 1)));
			i = end + 1;
		}
		return sb.ToString();
	}

	// Reverse a Hebrew run, mirroring brackets so parens stay visually correct,
	// then restore the reading order of digit runs (with inner '.' / ',' separators).
	private static string ReverseRtlSegment(string seg)
	{
		var chars = new char[seg.Length];
		for (int k = 0; k < seg.Length; k++)
			chars[k] = MirrorBracket(seg[seg.Length - 1 - k]);

		int pos = 0;
		while (pos < chars.Length)
		{
			// After reversal, a digit run such as 12.5 reads 5.21. This pass reverses it back,
			// keeping '.' and ',' only when a digit follows.
			if (!char.IsDigit(chars[pos])) { pos++; continue; }

			int end = pos;
			for (int j = pos + 1; j < chars.Length; j++)
			{
				if (char.IsDigit(chars[j])) { end = j; continue; }
				// A separator joins the run only when another digit directly follows it, so a
				// trailing period stays outside the number.
				if ((chars[j] != '.' && chars[j] != ',') || j + 1 >= chars.Length || !char.IsDigit(chars[j + 1]))
					break;
			}
			Array.Reverse(chars, pos, end - pos + 1);
			pos = end + 1;
		}
		return new string(chars);
	}

	private static char MirrorBracket(char c) => c switch
	{
		'(' => ')', ')' => '(',
		'[' => ']', ']' => '[',
		'{' => '}', '}' => '{',
		'<' => '>', '>' => '<',
		'«' => '»', '»' => '«',
		_ => c
	};

	/// <summary>
	/// Encode text for a fallback font: CJK fallbacks go through EncodeCjkFallbackText,
	/// non‑Unicode fallbacks through the standard encoder; otherwise each character is
	/// written in visual order as its 2‑byte glyph id (CID == GID) in a hex string.
	/// </summary>
	private static PdfStr EncodeFallbackText(string text, string fbResName, TextReplacerResult result)
	{
		if (IsCjkFallbackName(fbResName))
			return EncodeCjkFallbackText(text, fbResName, result);
		if (!IsUnicodeFallbackName(fbResName))
			return TextEncoder.EncodeToPdfStr(text, false);

		FallbackFontProvider.TryGet(fbResName, out var fbData);

		string normalizedText;
		// Normalize throws ArgumentException on invalid UTF‑16, and then the text is used as it
		// is.
		try { normalizedText = text.Normalize(System.Text.NormalizationForm.FormC); }
		catch (ArgumentException) { normalizedText = text; }
		// Draw in VISUAL (display) order so Hebrew runs do not render mirrored.
		normalizedText = ToVisualOrder(normalizedText);

		Dictionary<int, char>? cidMap = null;
		// The usage map is shared per fallback resource across calls. A null result skips
		// recording but still encodes.
		if (result != null && !result.FallbackCidUsage.TryGetValue(fbResName, out cidMap))
		{
			cidMap = new Dictionary<int, char>();
			result.FallbackCidUsage[fbResName] = cidMap;
		}

		var sb = new System.Text.StringBuilder(normalizedText.Length * 4);
		foreach (char c in normalizedText)
		{
			int gid;
			if (fbData?.Program == null || !fbData.Program.TryGetGlyph(c, out gid, out _))
				gid = 0;   // unknown → .notdef

			// Each glyph id is written as 4 hex digits, so ids must fit in 16 bits. Missing glyphs
			// become 0000, and .notdef is never recorded in the usage map.
			sb.Append(gid.ToString("X4"));
			if (gid != 0 && cidMap != null)
				cidMap[gid] = c;
		}
		return new PdfStr(sb.ToString(), isHex: true);
	}

	/// <summary>
	/// Encode text through a CJK fallback font resolved for the script named by
	/// <paramref name="fbResName"/>; each mapped character gets its CID from the
	/// per‑font usage record, missing glyphs map to .notdef.
	/// </summary>
	private static PdfStr EncodeCjkFallbackText(string text, string fbResName, TextReplacerResult? result)
	{
		var cjk = CjkFontProvider.Resolve(ScriptFromCjkName(fbResName));
		if (cjk == null)
			return TextEncoder.EncodeToPdfStr(text, false);

		string normalizedText;
		try { normalizedText = text.Normalize(System.Text.NormalizationForm.FormC); }
		catch (ArgumentException) { normalizedText = text; }

		CjkVariantUsage? usage = null;
		if (result != null && !result.CjkUsage.TryGetValue(fbResName, out usage))
		{
			usage = new CjkVariantUsage(cjk);
			result.CjkUsage[fbResName] = usage;
		}

		var sb = new System.Text.StringBuilder(normalizedText.Length * 4);
		foreach (char c in normalizedText)
		{
			int cid = 0;  // .notdef
			// Only glyphs that are present get a CID. Without a usage record (null result), every
			// character encodes as .notdef.
			if (cjk.Program.TryGetGlyph(c, out int gid, out _) && gid != 0)
				if (usage != null)
					cid = usage.CidFor(c, gid);
			sb.Append(cid.ToString("X4"));
		}
		return new PdfStr(sb.ToString(), isHex: true);
	}
}
