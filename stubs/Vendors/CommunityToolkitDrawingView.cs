// Stands in for CommunityToolkit.Maui's DrawingView (CommunityToolkit.Maui.Views) and its lines
// (CommunityToolkit.Maui.Core): keeps the drawn lines and renders them to a PNG (through SkiaSharp).
using System.Collections.ObjectModel;
using CommunityToolkit.Maui.Core;
using SkiaSharp;

namespace CommunityToolkit.Maui.Core
{
	public interface IDrawingLine
	{
		ObservableCollection<PointF> Points { get; }
	}

	public class DrawingLine : IDrawingLine
	{
		public ObservableCollection<PointF> Points { get; set; } = new();
	}
}

namespace CommunityToolkit.Maui.Views
{
	public class DrawingView : View
	{
		const float _lineWidth = 5;

		public static readonly BindableProperty IsMultiLineModeEnabledProperty = BindableProperty.Create(nameof(IsMultiLineModeEnabled), typeof(bool), typeof(DrawingView), false);

		public ObservableCollection<IDrawingLine> Lines { get; } = new();

		public bool IsMultiLineModeEnabled
		{
			get => (bool)GetValue(IsMultiLineModeEnabledProperty);
			set => SetValue(IsMultiLineModeEnabledProperty, value);
		}

		public void Clear() => Lines.Clear();

		/// <summary>The lines in black on the view's background, cropped to the lines and scaled down to fit the
		/// desired size (kept as drawn when no size is known yet); an empty stream when nothing is drawn.</summary>
		public ValueTask<Stream> GetImageStream(double desiredWidth, double desiredHeight, CancellationToken token = default)
		{
			var points = Lines.SelectMany(l => l.Points).ToList();
			if (points.Count == 0)
				return ValueTask.FromResult(Stream.Null);

			var left = points.Min(p => p.X) - _lineWidth;
			var top = points.Min(p => p.Y) - _lineWidth;
			var width = points.Max(p => p.X) + _lineWidth - left;
			var height = points.Max(p => p.Y) + _lineWidth - top;
			var scale = desiredWidth > 0 && desiredHeight > 0 ? Math.Min(1, (float)Math.Min(desiredWidth / width, desiredHeight / height)) : 1;

			using var surface = SKSurface.Create(new SKImageInfo(Math.Max(1, (int)Math.Ceiling(width * scale)), Math.Max(1, (int)Math.Ceiling(height * scale))));
			var canvas = surface.Canvas;
			var background = BackgroundColor;
			canvas.Clear(background == null ? SKColors.Transparent : new SKColor((byte)(background.Red * 255), (byte)(background.Green * 255), (byte)(background.Blue * 255), (byte)(background.Alpha * 255)));
			canvas.Scale(scale);
			canvas.Translate(-left, -top);

			using var paint = new SKPaint { Color = SKColors.Black, StrokeWidth = _lineWidth, IsStroke = true, IsAntialias = true, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round };
			foreach (var line in Lines)
			{
				using var path = new SKPath();
				path.AddPoly(line.Points.Select(p => new SKPoint(p.X, p.Y)).ToArray(), close: false);
				canvas.DrawPath(path, paint);
			}

			using var image = surface.Snapshot();
			using var png = image.Encode(SKEncodedImageFormat.Png, 100);
			return ValueTask.FromResult<Stream>(new MemoryStream(png.ToArray()));
		}
	}
}
