/*
 * Draws the time spans of connection flows as colored bands on a bitmap whose width maps the range
 * tMin to tMax. The transparent base bitmap is built once, and each DrawSession call draws on a
 * copy, so the base stays empty and can be reused for every flow.
 */
using System;
using System.Drawing;

internal sealed class TimelineBitmap
{
	private readonly int width;

	private readonly int height;

	private readonly DateTime tMin;

	private readonly DateTime tMax;

	/// <summary>
	/// Span in ticks; at zero every position maps to 0.
	/// </summary>
	private long duration;

	private Bitmap bmp;

	/// <summary>
	/// Sizes the bitmap from the horizontal resolution with a fixed budget of 104857600 passed to
	/// ComputeBitmapSize.
	/// </summary>
	internal TimelineBitmap(DateTime newTMin, DateTime newTMax, int newMaxWidth)
		: this(newTMin, newTMax, ComputeBitmapSize(newMaxWidth, 104857600))
	{
	}

	internal TimelineBitmap(DateTime newTMin, DateTime newTMax, Size newBitmapSize)
		: this(newTMin, newTMax, newBitmapSize.Width, newBitmapSize.Height)
	{
	}

	private readonly DateTime ZeroTime = new DateTime(1970, 1, 1);

	private readonly DateTime MaxTime = new DateTime(2099, 12, 31);

	internal TimelineBitmap(DateTime newTMin, DateTime newTMax, int newWidth, int newHeight)
	{
		tMin = newTMin;
		tMax = newTMax;
		duration = tMax.Subtract(tMin).Ticks;
		width = newWidth;
		height = newHeight;
		bmp = new Bitmap(width, height);
		int x, y;
		for (x = 0; x < width; ++x)
		{
			for (y = 0; y < height; ++y)
			{
				bmp.SetPixel(x, y, Color.Transparent);
			}
		}
	}

	internal Bitmap GetBitmap()
	{
		return bmp;
	}

	internal int GetWidth()
	{
		return width;
	}

	internal int GetHeight()
	{
		return height;
	}

	/// <summary>
	/// Keeps a 512:16 (32:1) aspect ratio and shrinks only when the pixel budget is below 8192.
	/// Example: maxSize 104857600, horizRes 10000 gives pixelBudget 3495, so height is
	/// int(sqrt(3495/32)) = 10 and width int(10.45*32) = 334.
	/// </summary>
	private static Size ComputeBitmapSize(int horizRes, int maxSize)
	{
		// A zero or negative resolution gives a 1×1 bitmap.
		if (horizRes < 1)
		{
			return new Size(1, 1);
		}
		int pixelBudget = maxSize / (3 * horizRes);
		int maxWidth = 512;
		int maxHeight = 16;
		int width = maxWidth;
		int height = maxHeight;
		if (pixelBudget < maxWidth * maxHeight)
		{
			double aspectRatio = (double)maxWidth / maxHeight;
			width = (int)(Math.Sqrt(pixelBudget / aspectRatio) * aspectRatio);
			height = (int)Math.Sqrt(pixelBudget / aspectRatio);
		}
		return new Size(width, height);
	}

	private int calculateRelativePosition(DateTime d)
	{
		if (duration == 0L)
		{
			return 0;
		}
		// Example: width 512, tMin at 0 and a 100-second span; a time 25 seconds in gives 25e7 *
		// 512 / 1e9 = 128.
		return (int)(d.Subtract(tMin).Ticks * width / duration);
	}

	internal Bitmap DrawSession(ConnectionFlow flow)
	{
		if (width > 0 && height > 0)
		{
			Bitmap bitmap = (Bitmap)bmp.Clone();
			// The endpoints' hash supplies the RGB bits and 0x88 the alpha, so the same endpoints
			// get the same semi-transparent color. Example: hash 0x12345678 gives 0x88345678.
			uint argb = (uint)flow.GetEndpoints().GetHashCode();
			argb &= 0xFFFFFFu;
			argb |= 0x88000000u;
			Color color = Color.FromArgb((int)argb);
			int startX;
			// Flow times are clamped to the range from 1970 to the end of 2099 before mapping.
			if (flow.GetFirstSeen() < ZeroTime)
			{
				startX = calculateRelativePosition(ZeroTime);
			}
			else
			{
				startX = calculateRelativePosition(flow.GetFirstSeen());
			}
			int endX;
			if (flow.GetLastSeen() > MaxTime)
			{
				endX = calculateRelativePosition(MaxTime);
			}
			else
			{
				endX = calculateRelativePosition(flow.GetLastSeen());
			}
			// Positions before tMin are negative, so the band starts at column 0 at the earliest;
			// the upper bound is checked against width.
			for (int i = Math.Max(startX, 0); i <= endX && i < width; ++i)
			{
				for (int j = 0; j < height; ++j)
				{
					bitmap.SetPixel(i, j, color);
				}
			}
			return bitmap;
		}
		// For an empty size the base bitmap itself is returned.
		return bmp;
	}
}
