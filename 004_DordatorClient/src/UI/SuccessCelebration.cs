/*
 * Draws a brief confetti burst: Play seeds 42 particles, and OnRender derives each particle's
 * position, spin and fade from elapsed time. With client-area animation on, a per-frame Rendering
 * hook redraws until 1.65 seconds pass. Otherwise one still frame is drawn and a timer of that
 * length clears it. Stop undoes either mode.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace Dordator.Client.UI;

public sealed class SuccessCelebration : FrameworkElement
{
	private DispatcherTimer? stillTimer;
	private bool playing;
	private readonly Stopwatch clock = new();
	private readonly Particle[] particles = new Particle[42];

	public SuccessCelebration()
	{
		// Lets input reach controls beneath, and unloading or hiding stops playback so no frame
		// hook or timer stays attached.
		IsHitTestVisible = false;
		Focusable = false;
		ClipToBounds = true;
		Unloaded += (_, _) => Stop();
		IsVisibleChanged += (_, _) => { if (!IsVisible) Stop(); };
	}

	internal bool IsPlaying => playing;

	public void Play() => Play(SystemParameters.ClientAreaAnimation);

	internal void Play(bool animate)
	{
		Stop(); if (!IsLoaded || !IsVisible) return;

		for (int i = 0; i < particles.Length; i++)
		{
			// Angles span -0.18π to -0.82π, so with WPF's downward y axis every particle starts
			// moving upward; speeds are 170 to 340 pixels per second.
			double angle = -Math.PI * (.18 + Random.Shared.NextDouble() * .64);
			double speed = 170 + Random.Shared.NextDouble() * 170;

			particles[i] = new(X: Math.Cos(angle) * speed, Y: Math.Sin(angle) * speed, Size: 3 + Random.Shared.NextDouble() * 3,
				Angle: Random.Shared.NextDouble() * 90, Color: i % colors.Length);
		}

		playing = true;
		if (animate)
		{
			CompositionTarget.Rendering += RenderFrame;
		}
		else
		{
			// The timer is started only by OnRender, so the 1.65 second countdown begins when the
			// still frame is first drawn.
			stillTimer = new() { Interval = TimeSpan.FromSeconds(1.65) };
			stillTimer.Tick += EndStillFrame;
		}

		InvalidateVisual();
	}

	private void EndStillFrame(object? sender, EventArgs args) => Stop();

	private void RenderFrame(object? sender, EventArgs args)
	{
		if (clock.Elapsed.TotalSeconds >= 1.65) Stop();
		else InvalidateVisual();
	}

	internal void Stop()
	{
		if (stillTimer is { } timer)
		{
			timer.Stop(); timer.Tick -= EndStillFrame; stillTimer = null;
		}
		else if (playing)
		{
			CompositionTarget.Rendering -= RenderFrame;
		}

		playing = false; clock.Reset(); InvalidateVisual();
	}

	protected override void OnRender(DrawingContext drawing)
	{
		base.OnRender(drawing); if (!playing) return;
		if (stillTimer == null) { if (!clock.IsRunning) clock.Start(); }
		else if (!stillTimer.IsEnabled) stillTimer.Start();

		// Animated frames run 0.12 s ahead of the clock, and the still frame freezes at 0.55 s.
		// Opacity stays 1 until 1.2 s, then falls, e.g. 1.425 gives 0.225 / 0.45 = 0.5.
		double elapsed = stillTimer == null ? clock.Elapsed.TotalSeconds + .12 : .55;
		drawing.PushOpacity(Math.Clamp((1.65 - elapsed) / .45, 0, 1));

		foreach (Particle particle in particles)
		{
			double x = ActualWidth / 2 + particle.X * elapsed;
			// The 190·t² term pulls particles down, adding 190 pixels of drop after one second.
			double y = Math.Min(ActualHeight * .48, 320) + particle.Y * elapsed + 190 * elapsed * elapsed;

			drawing.PushTransform(new RotateTransform(particle.Angle + elapsed * 230, x, y));
			drawing.DrawRoundedRectangle(colors[particle.Color], null, new(x, y, particle.Size, particle.Size * 1.8), 1, 1);
			drawing.Pop();
		}

		drawing.Pop();
	}

	private readonly record struct Particle(double X, double Y, double Size, double Angle, int Color);

	private static Brush[] CreateColors()
	{
		Brush[] brushes = new[] { "#C9A227", "#0D6B54", "#186D95", "#7665C1", "#C2410C" }
				.Select(value => (Brush)new SolidColorBrush((Color)ColorConverter.ConvertFromString(value))).ToArray();

		foreach (Brush brush in brushes) brush.Freeze();
		return brushes;
	}

	private static readonly Brush[] colors = CreateColors();

}
