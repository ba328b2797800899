/*
 * Draws the latest camera picture with an editable capture frame over it, and turns mouse drags
 * into changes to a shared CaptureFraming whose X, Y, Width and Height are fractions of the
 * picture. Redraw works out where the uniformly stretched picture sits in the box, then maps those
 * fractions to pixels to place the crop box, veils, handles and thirds lines. A left press on a
 * handle or on the crop box snapshots the framing and captures the mouse. Each move rebuilds the
 * frame from that snapshot plus the pointer's total offset, then calls Changed to contain, redraw
 * and raise FramingChanged.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

/// <summary>
/// The Frame tab's picture: the latest live view with the capture frame on it.
/// A veil darkens everything outside the frame. The handles resize the frame
/// and its body moves it. The rule-of-thirds lines are a drawn aid, not a
/// constraint. Until a picture arrives, a placeholder says why the box is empty.
/// </summary>
internal sealed class CaptureFramingEditor : Grid
{
	/// <summary>
	/// Side of each square handle in pixels; Redraw subtracts half of it so a handle is centred on
	/// its edge or corner point.
	/// </summary>
	private const double HandleSize = 14;
	private static readonly Brush FrameBrush = new SolidColorBrush(Color.FromRgb(224, 138, 36));
	private static readonly Brush VeilBrush = new SolidColorBrush(Color.FromArgb(0xA8, 0x08, 0x0B, 0x10));

	private readonly CaptureFraming _framing;
	private readonly Image _picture = new() { Stretch = Stretch.Uniform };
	private readonly Canvas _overlay = new() { ClipToBounds = true };
	private readonly Border[] _veils = new Border[4];
	private readonly List<Border> _handles = [];
	private readonly Border _cropBox;
	private readonly Canvas _thirds = new() { IsHitTestVisible = false };
	private readonly TextBlock _placeholder;
	/// <summary>
	/// Null when no drag is under way; "move" for the body, otherwise the compass letters of the
	/// handle being dragged.
	/// </summary>
	private string? _dragEdge;
	private Point _dragFrom;
	/// <summary>
	/// Each move is computed from this snapshot and the press point rather than from the previous
	/// move, so clamping on one move does not carry over into the next.
	/// </summary>
	private CaptureFraming? _dragStart;

	public event EventHandler? FramingChanged;

	public bool ShowThirds
	{
		get => _thirds.Visibility == Visibility.Visible;
		set => _thirds.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
	}

	public CaptureFramingEditor(CaptureFraming framing)
	{
		_framing = framing;
		Background = Brushes.Black;
		ClipToBounds = true;
		Cursor = Cursors.Arrow;
		_placeholder = new TextBlock
		{
			Text = "Connect the camera to frame against what it sees.\nUntil then this is only the frame's shape.",
			Foreground = new SolidColorBrush(Color.FromRgb(138, 149, 165)),
			TextAlignment = TextAlignment.Center,
			TextWrapping = TextWrapping.Wrap,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(28),
			FontSize = 12.5
		};
		Children.Add(_placeholder);
		Children.Add(_picture);
		Children.Add(_overlay);
		for (var i = 0; i < _veils.Length; i++)
		{
			_veils[i] = new Border { Background = VeilBrush, IsHitTestVisible = false };
			_overlay.Children.Add(_veils[i]);
		}

		// The whole rectangle moves the frame across the picture; the handles
		// resize it. Hit testing walks up from whatever the press landed on.
		_cropBox = new Border
		{
			BorderBrush = FrameBrush,
			BorderThickness = new Thickness(2),
			Background = Brushes.Transparent,
			Cursor = Cursors.SizeAll,
			Child = _thirds
		};
		AutomationProperties.SetName(_cropBox, "The framing rectangle");
		_overlay.Children.Add(_cropBox);
		foreach (var edge in new[] { "nw", "n", "ne", "e", "se", "s", "sw", "w" })
		{
			var handle = new Border
			{
				Width = HandleSize,
				Height = HandleSize,
				Background = FrameBrush,
				BorderBrush = Brushes.White,
				BorderThickness = new Thickness(1.5),
				CornerRadius = new CornerRadius(2),
				Tag = edge,
				Cursor = CursorFor(edge),
				ToolTip = "Drag to move this edge",
			};
			AutomationProperties.SetName(handle, "Framing handle " + edge);
			_handles.Add(handle);
			_overlay.Children.Add(handle);
		}

		// Redraw reads these by index: the first two become the vertical lines and the last two
		// the horizontal ones.
		for (var i = 0; i < 4; i++)
			_thirds.Children.Add(new System.Windows.Shapes.Rectangle { Fill = new SolidColorBrush(Color.FromArgb(0x70, 255, 255, 255)) });
		MouseLeftButtonDown += OnDown;
		MouseMove += OnMove;
		MouseLeftButtonUp += OnUp;
		MouseLeave += delegate { EndDrag(); };
		SizeChanged += delegate { Redraw(); };
	}

	public void SetPicture(System.Windows.Media.ImageSource? picture)
	{
		_picture.Source = picture;
		_placeholder.Visibility = picture == null ? Visibility.Visible : Visibility.Collapsed;
		// A null or zero-sized picture keeps the previous ratio, which starts at 4:3.
		if (picture is { Width: > 0, Height: > 0 })
			_frameRatio = picture.Width / picture.Height;
		Redraw();
	}

	private double _frameRatio = 4.0 / 3.0;

	public double FrameRatio => _frameRatio;

	// ---- lay out the frame over the picture ---------------------------------

	public void Redraw()
	{
		var boxW = ActualWidth;
		var boxH = ActualHeight;
		if (boxW <= 0 || boxH <= 0) return;
		// Where the picture actually sits inside the Uniform-stretched box.
		var boxRatio = boxW / boxH;
		// When the box is wider than the picture, the picture fills the height and is centred
		// horizontally. For an 800x400 box and a 4:3 ratio, picW is about 533.3, picH is 400, picX
		// is about 133.3 and picY is 0.
		var picW = boxRatio > _frameRatio ? boxH * _frameRatio : boxW;
		var picH = boxRatio > _frameRatio ? boxH : boxW / _frameRatio;
		var picX = (boxW - picW) / 2;
		var picY = (boxH - picH) / 2;

		// Fractions are offsets inside the picture, not the box. With the example above, X = 0.25
		// gives x = 133.3 + 0.25 × 533.3, about 266.7.
		var x = picX + _framing.X * picW;
		var y = picY + _framing.Y * picH;
		var w = _framing.Width * picW;
		var h = _framing.Height * picH;
		Canvas.SetLeft(_cropBox, x);
		Canvas.SetTop(_cropBox, y);
		_cropBox.Width = w;
		_cropBox.Height = h;
		// The veil covers everything outside the frame, within the actual box.
		Place(_veils[0], 0, 0, boxW, y); // top
		// The top and bottom veils span the full box width, so the bars beside a letterboxed
		// picture are darkened too. The left and right veils cover only the frame's own rows.
		Place(_veils[1], 0, y + h, boxW, Math.Max(0, boxH - y - h)); // bottom
		Place(_veils[2], 0, y, Math.Max(0, x), h); // left
		Place(_veils[3], x + w, y, Math.Max(0, boxW - x - w), h); // right

		foreach (var handle in _handles)
		{
			var edge = (string)handle.Tag!;
			// A letter w puts the handle on the left edge and e on the right. A handle with
			// neither, such as n or s, is centred on the frame's width.
			double cx = edge.Contains('w') ? x : edge.Contains('e') ? x + w : x + w / 2;
			double cy = edge.Contains('n') ? y : edge.Contains('s') ? y + h : y + h / 2;
			Canvas.SetLeft(handle, cx - HandleSize / 2);
			Canvas.SetTop(handle, cy - HandleSize / 2);
		}

		for (var i = 0; i < 4; i++)
		{
			var line = (System.Windows.Shapes.Rectangle)_thirds.Children[i];
			if (i < 2) // verticals at 1/3 and 2/3 over the frame's own area
			{
				line.Width = 1;
				line.Height = h;
				// Positions are relative to the crop box, because _thirds is its child. i = 0 and
				// 1 give w/3 and 2w/3.
				Canvas.SetLeft(line, w * (i + 1) / 3);
				Canvas.SetTop(line, 0);
			}
			else // horizontals
			{
				line.Width = w;
				line.Height = 1;
				Canvas.SetLeft(line, 0);
				// i = 2 and 3 give h/3 and 2h/3.
				Canvas.SetTop(line, h * (i - 1) / 3);
			}
		}
	}

	private static void Place(FrameworkElement element, double x, double y, double w, double h)
	{
		Canvas.SetLeft(element, x);
		Canvas.SetTop(element, y);
		element.Width = Math.Max(0, w);
		element.Height = Math.Max(0, h);
	}

	private static Cursor CursorFor(string edge) => edge switch
	{
		"n" or "s" => Cursors.SizeNS,
		"e" or "w" => Cursors.SizeWE,
		"nw" or "se" => Cursors.SizeNWSE,
		_ => Cursors.SizeNESW,
	};

	// ---- drag a handle or the body ------------------------------------------

	private void OnDown(object sender, MouseButtonEventArgs e)
	{
		// Veils and thirds lines are not hit-testable, and the crop box's transparent background
		// makes its interior hittable. A press inside the frame therefore reaches the crop box or
		// one of its handles; a press anywhere else starts no drag.
		for (System.Windows.DependencyObject? hit = e.OriginalSource as System.Windows.DependencyObject;
			 hit is not null && !ReferenceEquals(hit, this);
			 hit = System.Windows.Media.VisualTreeHelper.GetParent(hit))
		{
			if (hit is Border { Tag: string edge } && _handles.Contains((Border)hit))
			{
				Begin(edge, e);
				return;
			}
			if (ReferenceEquals(hit, _cropBox))
			{
				Begin("move", e);
				return;
			}
		}
	}

	private void Begin(string edge, MouseButtonEventArgs e)
	{
		_dragEdge = edge;
		_dragFrom = e.GetPosition(this);
		_dragStart = _framing.Clone();
		CaptureMouse();
		e.Handled = true;
	}

	private void OnMove(object sender, MouseEventArgs e)
	{
		if (_dragEdge is null || _dragStart is null) return;
		// The same mapping Redraw uses: the size the picture takes inside the box.
		var boxRatio = ActualWidth / Math.Max(1, ActualHeight);
		var picW = boxRatio > _frameRatio ? ActualHeight * _frameRatio : ActualWidth;
		var picH = boxRatio > _frameRatio ? ActualHeight : ActualWidth / _frameRatio;
		if (picW <= 0 || picH <= 0) return; // there is nothing visible to bound the frame against
		var point = e.GetPosition(this);
		// Pixel offsets become picture fractions. With picW at 533.3, a 53.3-pixel drag gives dx =
		// 0.1.
		var dx = (point.X - _dragFrom.X) / picW;
		var dy = (point.Y - _dragFrom.Y) / picH;
		var start = _dragStart;
		if (_dragEdge == "move")
		{
			// A move keeps the size and stops at the picture's edges. For example, start X 0.7 and
			// width 0.25 with dx 0.1 would give 0.8, which is clamped to 0.75.
			_framing.X = Math.Clamp(start.X + dx, 0, 1 - start.Width);
			_framing.Y = Math.Clamp(start.Y + dy, 0, 1 - start.Height);
			Changed();
			return;
		}
		var left = start.X;
		var top = start.Y;
		var right = start.X + start.Width;
		var bottom = start.Y + start.Height;
		const double minimum = CaptureFraming.MinimumSide;
		// Each letter moves one edge independently, so a corner handle changes two edges. The
		// clamps keep every side at least MinimumSide long and inside 0 to 1.
		if (_dragEdge.Contains('w')) left = Math.Clamp(start.X + dx, 0, start.X + start.Width - minimum);
		if (_dragEdge.Contains('e')) right = Math.Clamp(start.X + start.Width + dx, start.X + minimum, 1);
		if (_dragEdge.Contains('n')) top = Math.Clamp(start.Y + dy, 0, start.Y + start.Height - minimum);
		if (_dragEdge.Contains('s')) bottom = Math.Clamp(start.Y + start.Height + dy, start.Y + minimum, 1);
		_framing.X = left;
		_framing.Y = top;
		_framing.Width = right - left;
		_framing.Height = bottom - top;
		// With a locked ratio, the freely resized rectangle is handed to ApplyRatio along with the
		// picture's own ratio.
		if (_framing.LockRatio is { } locked) _framing.ApplyRatio(locked, _frameRatio);
		Changed();
	}

	private void OnUp(object sender, MouseButtonEventArgs e) => EndDrag();

	private void EndDrag()
	{
		// Returns early when no drag is active, so a MouseLeave after the button is already up
		// does nothing.
		if (_dragEdge is null) return;
		_dragEdge = null;
		_dragStart = null;
		if (IsMouseCaptured) ReleaseMouseCapture();
	}

	private void Changed()
	{
		// Keep the frame inside the picture before the value is published.
		_framing.Contain();
		Redraw();
		// Listeners are told only after containment and redraw, so the values they read match what
		// is on screen.
		FramingChanged?.Invoke(this, EventArgs.Empty);
	}
}
