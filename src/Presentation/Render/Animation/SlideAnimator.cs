using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Linq;
using Zenmetix.App.Modules.Presentation.Model;
using Zenmetix.App.Modules.Presentation.Render;

namespace Zenmetix.App.Modules.Presentation.Render.Animation;

/// <summary>
/// PowerPoint'in slayt üzerinde oynattığı animasyonu WPF storyboard'u üretmek
/// yerine her adımda slaydı durum durum kurarak oynatır (görsel özdeşlik).
/// Her <see cref="Apply"/> çağrısı, hedef şekli önce BASE (p:xfrm) konumuna
/// kurar ve efekti bu temel üzerine bildirilmiş HEDEF ile uygular.
/// </summary>
public sealed class SlideAnimator
{
	private readonly Canvas _slide;
	private readonly Size _size;
	private readonly Dictionary<uint, FrameworkElement> _shapes = new();
	private readonly Dictionary<AnimTarget, List<FrameworkElement>> _elements = new();
	private readonly Dictionary<AnimTarget, Formula.Variables> _base = new();
	private readonly Dictionary<FrameworkElement, Original> _originals = new();
	private bool _prepared;

	public SlideAnimator(Canvas slide, XElement slideRoot, SlideTiming timing)
	{
		_slide = slide;
		Timing = timing;
		_size = new Size(slide.Width, slide.Height);
		foreach (var child in slide.Children.OfType<FrameworkElement>())
		{
			if (child.Tag is not SlideRenderer.ShapeTag tag) continue;
			// Only shapes from this slide's own document tree are mapped. Inherited layout or
			// master shapes are ignored.
			if (tag.Element.Document != slideRoot.Document) continue;
			if (!Ooxml.Drawables(ShapeOps.Tree(slideRoot)).Contains(tag.Element)) continue;
			_shapes[(uint)ShapeOps.Id(tag.Element)] = child;
		}
	}

	public SlideTiming Timing { get; }

	public FrameworkElement? ShapeElement(uint id) =>
		_shapes.GetValueOrDefault(id);

	private void Prepare()
	{
		// Bounds and originals are captured only once, so layout changes after the first Apply are
		// not reflected.
		if (_prepared) return;
		_prepared = true;
		// Ofscreen export: önce bir kez düzenle ki bounds geçerli olsun.
		if (_slide.ActualWidth <= 0)
		{
			// An element that was never laid out has no ActualWidth, so the layout pass runs here
			// before the bounds are read.
			_slide.Measure(_size);
			_slide.Arrange(new Rect(_size));
		}
		_slide.UpdateLayout();

		foreach (var target in Timing.Targets)
		{
			if (!_shapes.TryGetValue(target.ShapeId, out var shape) ||
				shape.Tag is not SlideRenderer.ShapeTag tag)
				continue;

			Rect bounds = tag.Bounds;
			List<FrameworkElement> elements;
			switch (target.Kind)
			{
				case TargetKind.Background:
					elements =
						(shape as Panel)?.Children.OfType<FrameworkElement>()
						 .Where(e => e.Uid != "metin").ToList()
						?? [shape];
					break;
				case TargetKind.Text:
				{
					elements = Paragraphs(shape)
						.Where((_, i) => i >= target.First && i <= target.Last).ToList();
					// When the paragraph range matches nothing, the whole shape is animated
					// instead.
					if (elements.Count == 0) elements = [shape];
					else
					{
						var union = Rect.Empty;
						foreach (var e in elements)
							if (e.ActualWidth > 0 && TryBounds(e, out var r))
								union.Union(r);
						if (!union.IsEmpty) bounds = union;
					}
					break;
				}
				default:
					elements = [shape];
					break;
			}
			_elements[target] = elements;

			// The centre and size are stored as fractions of the slide. For example, bounds X 100
			// and W 200 on a 1000-wide slide give a centre of 0.2 and a width of 0.2.
			_base[target] = new Formula.Variables(
				(bounds.X + bounds.Width / 2) / _size.Width,
				(bounds.Y + bounds.Height / 2) / _size.Height,
				bounds.Width / _size.Width,
				bounds.Height / _size.Height,
				tag.Rotation,
				0);

			foreach (var e in elements)
			{
				// TryAdd keeps only the first snapshot, so an element shared by several targets
				// keeps its true resting state. An identity MatrixTransform is stored as null and
				// restored as Transform.Identity.
				_originals.TryAdd(e, new Original(
					e.RenderTransform is MatrixTransform { Matrix.IsIdentity: true }
						? null : e.RenderTransform,
					e.RenderTransformOrigin,
					e.Opacity, e.Visibility, e.Clip));
			}
		}
	}

	private bool TryBounds(FrameworkElement e, out Rect rect)
	{
		try
		{
			rect = e.TransformToAncestor(_slide)
				.TransformBounds(new Rect(0, 0, e.ActualWidth, e.ActualHeight));
			return true;
		}
		catch (InvalidOperationException)
		{
			rect = Rect.Empty;
			return false;
		}
	}

	/// <summary>Şeklin metin kutusundaki paragraf elementleri.</summary>
	private static List<FrameworkElement> Paragraphs(FrameworkElement shape)
	{
		var content = (shape as Panel)?.Children.OfType<FrameworkElement>()
			.FirstOrDefault(e => e.Uid == "metin") as Panel;
		return content?.Children.OfType<Panel>().FirstOrDefault()
			?.Children.OfType<StackPanel>().FirstOrDefault()
			?.Children.OfType<FrameworkElement>().ToList() ?? [];
	}

	/// <summary>
	/// Hedef elementin slayt-üzeri kutusu (slayt oranı olarak); hazırlanmamış
	/// hedeflerde varsayılan oranlar döner.
	/// </summary>
	public Formula.Variables BaseOf(AnimTarget target) =>
		_base.TryGetValue(target, out var b) ? b : new Formula.Variables(0.5, 0.5, 0.1, 0.1, 0, 0);

	/// <summary>
	/// <paramref name="completed"/> efektler sırayla, <paramref name="playing"/>
	/// varsa o an kendi içinde <paramref name="time"/> (ilk efekt girişinden
	/// itibaren saniye) süresinde oynayan efektin ilerlemesiyle ilerler;
	/// sonrakiler dönmemiş kalır. <paramref name="interactive"/> etkileşimli
	/// dizileri başlangıç zamanlarıyla birlikte ekler.
	/// </summary>
	public void Apply(int completed, int? playing = null, double time = 0,
		IEnumerable<(ClickGroup Group, double Start)>? interactive = null)
	{
		// With empty timing nothing is reset, and the slide stays as drawn.
		if (Timing.IsEmpty) return;
		Prepare();
		var states = TimingEvaluator.Evaluate(Timing, Timing.Main, completed,
			playing, time, BaseOf, interactive);
		// Önce her şeyi temele döndür, sonra animasyonlu durumu bas: böylece
		// aynı elementi paylaşan hedeflerde de son oynanan efekt yürürlükte kalır.
		foreach (var (element, original) in _originals)
		{
			element.RenderTransform = original.Transform ?? Transform.Identity;
			element.RenderTransformOrigin = original.Origin;
			element.Opacity = original.Opacity;
			element.Visibility = original.Visibility;
			element.Clip = original.Clip;
		}
		foreach (var (target, state) in states)
		{
			if (!_elements.TryGetValue(target, out var elements)) continue;
			Formula.Variables b = BaseOf(target);
			foreach (var e in elements) ApplyState(e, state, b);
		}
	}

	private void ApplyState(FrameworkElement e, TargetState s, Formula.Variables b)
	{
		// Hidden wins over every other property. The transform and clip stay at the reset values.
		if (!s.Visible) { e.Visibility = Visibility.Collapsed; return; }
		if (s.IsIdentity) return;
		// This multiplies the opacity restored in Apply, so the effect fades relative to the
		// element's own opacity and never stacks across calls.
		e.Opacity *= Math.Clamp(s.Opacity, 0, 1);

		// Hedef değerler slayt-oran terimleri; her biri kendi BASE terimine
		// oranlanır ve piksele ancak sonra çevrilir.
		double scaleX = (b.W > 0 && s.W is { } w ? w / b.W : 1) * s.ScaleX;
		double scaleY = (b.H > 0 && s.H is { } h ? h / b.H : 1) * s.ScaleY;
		// The offset is the target position minus the base, in slide fractions, converted to
		// pixels. For example, X 0.6 against a base of 0.5 on a 960-wide slide moves the element
		// 96 px.
		double offsetX = ((s.X ?? b.X) - b.X + s.MotionX) * _size.Width;
		double offsetY = ((s.Y ?? b.Y) - b.Y + s.MotionY) * _size.Height;

		Size size = new(
			Math.Max(e.ActualWidth, double.IsNaN(e.Width) ? 0 : e.Width),
			Math.Max(e.ActualHeight, double.IsNaN(e.Height) ? 0 : e.Height));

		// Filtreler: `Filters.Clip` bir kırpma geometrisi ve ek bir kayma verir;
		// kırpma Clip'e, kayma ötelemeye eklenir.
		if (s.Filter is { } filter)
		{
			var (filterClip, filterDelta) =
				Filters.Clip(filter, s.FilterProgress, s.FilterIn, size);
			if (filterClip is not null) e.Clip = filterClip;
			offsetX += filterDelta.X;
			offsetY += filterDelta.Y;
		}

		// With nothing to move, the reset transform from Apply is left in place, though a filter
		// clip may already have been set.
		if (scaleX == 1 && scaleY == 1 && s.Rotation == 0 &&
			offsetX == 0 && offsetY == 0)
			return;

		var group = new TransformGroup();
		// Elementin özgün dönüşümü korunur; efekt dönüşümleri onun üzerine eklenir.
		if (_originals.TryGetValue(e, out var orig) && orig.Transform is { } prior)
			group.Children.Add(prior);
		// Merkez pivotlu (PowerPoint'taki gibi): Width/Height ile ActualWidth/Height'tan
		// büyük olanıyla hesaplanır.
		var pivot = new Point(size.Width / 2, size.Height / 2);
		// RenderTransformOrigin'i (0,0) olmayan elementlerde pivot zaten bu origin
		// ile belirlenir; bu yüzden mutlak pivot sıfırlanır.
		if (_originals.TryGetValue(e, out var orig2) && orig2.Origin != new Point(0, 0))
			pivot = new Point(0, 0);
		if (scaleX != 1 || scaleY != 1)
			group.Children.Add(new ScaleTransform(scaleX, scaleY, pivot.X, pivot.Y));
		if (s.Rotation != 0)
			group.Children.Add(new RotateTransform(s.Rotation, pivot.X, pivot.Y));
		// The translation is added last, so the offset stays in slide pixels and is not scaled or
		// rotated by the transforms before it.
		group.Children.Add(new TranslateTransform(offsetX, offsetY));
		e.RenderTransform = group;
	}

	private sealed record Original(Transform? Transform, Point Origin, double Opacity,
		Visibility Visibility, Geometry? Clip);
}
