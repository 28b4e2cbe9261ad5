/*
 * Builds an endless busy indicator in the constructor: a 40-pixel dashed ring, set as the
 * control's content, is turned about its centre by a RotateTransform whose angle is animated from
 * 0 to 360 degrees each second.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Melreza.WebStore.Client.Nuget.Powershell
{
	/// <summary>
	/// An endless busy indicator: a partly drawn ring that turns once a second.
	/// </summary>
	public class CircularProgressBar : UserControl
	{
		public CircularProgressBar()
		{
			// The ring's RenderTransform and the animation below must hold this same transform
			// object.
			var rotation = new RotateTransform();
			var ring = new Ellipse
				{
					Width = 40,
					Height = 40,
					Stroke = Brushes.SteelBlue,
					StrokeThickness = 5,
					StrokeDashArray = new DoubleCollection(new double[] { 4, 2 }),
					RenderTransformOrigin = new Point(0.5, 0.5),
					RenderTransform = rotation
				};
			Content = ring;

			rotation.BeginAnimation(
				RotateTransform.AngleProperty,
				new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(1))) { RepeatBehavior = RepeatBehavior.Forever });
		}
	}
}
